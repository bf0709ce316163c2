using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using BelbeTec.IPC;
using Zaldelin.Shared;

namespace Zaldelin.Tests;

/// <summary>
/// The server stand-in on a free loopback port and the daemon stand-in (with a data folder of its
/// own under XDG_DATA_HOME), for the whole test run.
/// </summary>
public sealed class Services : IAsyncLifetime
{
    public static string ServerUrl { get; private set; } = "";
    public static string Releases { get; } = Directory.CreateTempSubdirectory("releases").FullName;
    public static string DaemonData { get; } = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME") ?? Path.GetTempPath(), "daemon");
    public static string DaemonDatabase => Path.Combine(DaemonData, "zaldelin", AppPaths.DatabaseFileName);
    public static string RepoRoot { get; } = FindRoot();

    public static Process? Server { get; set; }
    public static Process? Daemon { get; set; }

    public async ValueTask InitializeAsync()
    {
        // The daemon's pipe lives in the temporary folder: a folder of the run's own keeps it apart
        // from a program running on this machine.
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateTempSubdirectory("zaldelin-tests").FullName);
        // Saved devtools settings and the autostart entry go to a configuration folder of the run's own.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("zaldelin-config").FullName);
        ServerUrl = $"http://127.0.0.1:{FreePort()}";
        await RestartServerAsync();
        Environment.SetEnvironmentVariable("ZALDELIN_API_URL", ServerUrl + "/api");
        Environment.SetEnvironmentVariable("ZALDELIN_AUTH_URL", ServerUrl);
        await StartDaemonAsync();
    }

    /// <summary>
    /// Starts the server stand-in at ServerUrl and waits until it answers.
    /// </summary>
    public static async Task RestartServerAsync()
    {
        Server = StartServer(ServerUrl);
        using var http = new HttpClient();
        for (var i = 0; i < 300; i++)
        {
            try { if ((await http.GetAsync(ServerUrl + "/.well-known/openid-configuration")).IsSuccessStatusCode) return; }
            catch (HttpRequestException) { }
            await Task.Delay(100);
        }
    }

    public static Process StartServer(string url)
    {
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(RepoRoot, "stubs", "ZaldelinServer", "bin", "Debug", "net10.0", "ZaldelinServer.dll"));
        start.ArgumentList.Add("--urls");
        start.ArgumentList.Add(url);
        start.Environment["ZALDELIN_RELEASES_DIR"] = Releases;
        return Process.Start(start)!;
    }

    public static async Task StartDaemonAsync()
    {
        if (await DaemonIpcClient.PingAsync()) return;
        var start = new ProcessStartInfo(AppInfo.DaemonPath) { UseShellExecute = false };
        Directory.CreateDirectory(DaemonData);
        start.Environment["XDG_DATA_HOME"] = DaemonData;
        Daemon = Process.Start(start);
        for (var i = 0; i < 100 && !await DaemonIpcClient.PingAsync(); i++)
            await Task.Delay(100);
    }

    public async ValueTask DisposeAsync()
    {
        await DaemonIpcClient.SendShutdownAsync();
        Server?.Kill();
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Program.sln"))) dir = dir.Parent;
        return dir?.FullName ?? AppContext.BaseDirectory;
    }
}
