using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Zaldelin.Shared;
using Serilog;

namespace BelbeTec.Controllers;

public static class HttpController
{
    private static readonly ILogger _log = Log.ForContext(typeof(HttpController));

    /// <summary>
    /// Downloads the zip, checks it against ConfigController.DaemonLatest.FileHash (SHA-256, hex),
    /// unpacks it under AppPaths.TemporaryExtracted and starts the setup. False on any failure.
    /// </summary>
    public static async Task<bool> DownloadLatestVersionAsync(string baseFileUrl, string zipFile, string? setupName)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Temporary);
            // GetFileName drops any folder parts of zipFile, so the zip always lands directly in
            // Temporary.
            var zipPath = Path.Combine(AppPaths.Temporary, Path.GetFileName(zipFile));
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            {
                // The file name is escaped as a single path segment, and a trailing slash on the
                // base is trimmed so the URL has no double slash.
                var bytes = await http.GetByteArrayAsync(baseFileUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(zipFile));
                var hash = Convert.ToHexString(SHA256.HashData(bytes));
                // ToHexString gives upper-case hex, so the case-insensitive compare also accepts a
                // lower-case expected hash.
                if (!hash.Equals(ConfigController.DaemonLatest.FileHash, StringComparison.OrdinalIgnoreCase))
                {
                    _log.Warning("Update {ZipFile} has hash {Hash}, expected {Expected}", zipFile, hash, ConfigController.DaemonLatest.FileHash);
                    return false;
                }
                // The zip is written to disk only after its hash matches.
                await File.WriteAllBytesAsync(zipPath, bytes);
            }

            // Extraction throws if a file is already there, so any earlier unpacked update is
            // removed first.
            if (Directory.Exists(AppPaths.TemporaryExtracted))
                Directory.Delete(AppPaths.TemporaryExtracted, true);
            ZipFile.ExtractToDirectory(zipPath, AppPaths.TemporaryExtracted);

            // A null setupName points at the folder itself, which is not a file, so the check
            // below returns false.
            var setup = Path.Combine(AppPaths.TemporaryExtracted, setupName ?? "");
            if (!File.Exists(setup))
            {
                _log.Warning("Setup {Setup} is not in the update", setup);
                return false;
            }
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(setup, File.GetUnixFileMode(setup) | UnixFileMode.UserExecute);
            Process.Start(new ProcessStartInfo(setup) { UseShellExecute = OperatingSystem.IsWindows(), WorkingDirectory = AppPaths.TemporaryExtracted });
            return true;
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Downloading the update failed");
            return false;
        }
    }
}
