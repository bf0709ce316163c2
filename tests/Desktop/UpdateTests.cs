using System.IO.Compression;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using BelbeTec.Controllers;
using BelbeTec.Helpers;
using BelbeTec.UserControls;
using BelbeTec.ViewModels;
using BelbeTec.Views;
using Zaldelin.Shared;
using static Zaldelin.Tests.Desktop.DashboardTests;

namespace Zaldelin.Tests.Desktop;

/// <summary>
/// Each test gets a new instance, so this runs after every test and the next one starts with no
/// release published.
/// </summary>
public sealed class UpdateTests : IDisposable
{
    private static string Release => Path.Combine(Services.Releases, "release.json");

    /// <summary>
    /// What the server stand-in offers; the zip holds a setup that marks where it ran.
    /// </summary>
    private static void Publish(string version, bool force = false, string zip = "", string? hash = null)
    {
        // An empty zip name writes no archive; only release.json changes.
        if (zip.Length > 0)
        {
            // ZipFile.Open in Create mode fails on an existing file, so an archive left by an
            // earlier Publish with the same name is removed first. File.Delete does nothing when
            // the file is absent.
            File.Delete(Path.Combine(Services.Releases, zip));
            using var archive = ZipFile.Open(Path.Combine(Services.Releases, zip), ZipArchiveMode.Create);
            using var writer = new StreamWriter(archive.CreateEntry("setup.sh").Open());
            // The script creates "started" beside itself, so the download test knows the setup ran
            // by that file appearing in the extraction folder.
            writer.Write("#!/bin/sh\ntouch \"$(dirname \"$0\")/started\"\n");
        }
        File.WriteAllText(Release, JsonSerializer.Serialize(new { version, notes = "Faster sync", force, zipFile = zip, hash, setupName = "setup.sh" }));
    }

    public void Dispose() => File.Delete(Release);

    private static string Text(TextBlock block) => block.Text + string.Concat(block.Inlines?.OfType<Run>().Select(r => r.Text) ?? []);

    [AvaloniaFact]
    public async Task OfferedAtStartThenSkippedAndNotOfferedAgain()
    {
        await Desk.SignOut();
        Assert.True(await Desk.SignIn("skip@example.com"));
        // Clears any skip left by an earlier run, so 9.0.0 is offered again.
        Desk.Execute("UPDATE Users SET LastSkipVersion = NULL");
        Publish("9.0.0");
        var offered = Desk.Capture<UpdateAvailableWindow>();
        var window = await SignInTests.Start(untilAScreenShows: false);
        await Desk.Until(() => offered.Count == 1);
        Assert.Contains(AppInfo.Version, Text(offered[0].textbox_current_version));
        Assert.Contains("9.0.0", Text(offered[0].textbox_new_version));
        Assert.Equal("Faster sync", offered[0].textbox_release_notes.Text);

        offered[0].btn_close.Command!.Execute(null);
        await Desk.Until(() => window.vm.CurrentViewModel is DashboardViewModel);
        await Desk.Until(() => Desk.Scalar<string>("SELECT LastSkipVersion FROM Users WHERE Email = 'skip@example.com'") == "9.0.0");
        SignInTests.Close(window);

        window = await SignInTests.Start();
        await Desk.Until(() => window.vm.CurrentViewModel is DashboardViewModel);
        // The second start with the same user offers nothing: 9.0.0 is now the skipped version, so
        // the list still holds only the first window.
        Assert.Single(offered);
        SignInTests.Close(window);
    }

    [AvaloniaFact]
    public async Task UpdateDownloadsChecksUnpacksAndStartsTheSetupAndAFailureKeepsTheWindow()
    {
        var (window, _) = await Dashboard("download@example.com");
        Publish("9.0.1", zip: "Zaldelin-9.0.1.zip");
        var latest = await UpdateController.GetLatestAsync(true);
        Assert.True(await HttpController.DownloadLatestVersionAsync(latest.BaseFileUrl, latest.ZipFile, latest.SetupName));
        await Desk.Until(() => File.Exists(Path.Combine(AppPaths.TemporaryExtracted, "started")));

        // Same archive with a different published hash. The update is expected to fail, and the
        // offer window must stay open with both commands usable.
        Publish("9.0.1", zip: "Zaldelin-9.0.1.zip", hash: "0000");
        await UpdateController.GetLatestAsync(true);
        var offer = new UpdateAvailableWindow();
        offer.Show();
        offer.btn_update.Command!.Execute(null);
        await Desk.Until(() => !offer.vm.IsLoading);
        Assert.True(offer.IsVisible && offer.btn_update.Command.CanExecute(null) && offer.btn_close.Command!.CanExecute(null));
        offer.Close();
        SignInTests.Close(window);
    }

    [AvaloniaFact]
    public async Task ForcedVersionShowsTheMandatoryWindowInsteadOfAScreen()
    {
        await Desk.SignOut();
        Publish("9.0.2", force: true);
        var mandatory = Desk.Capture<UpdateMandatoryWindow>();
        var window = await SignInTests.Start(untilAScreenShows: false);
        await Desk.Until(() => mandatory.Count == 1);
        Assert.Contains(AppInfo.Version, mandatory[0].textbox_current_version.Text);
        Assert.Contains("9.0.2", Text(mandatory[0].textbox_new_version));
        // Gives a screen time to appear; a null view model afterwards shows that none did.
        await Task.Delay(500);
        Assert.Null(window.vm.CurrentViewModel);
        // Closing the mandatory window exits the program; the test keeps its process.
        AppShutdownHelper.MarkExiting();
        mandatory[0].Close();
        SignInTests.Close(window);
        // Put back through reflection so later tests in the same process do not run as exiting.
        typeof(AppShutdownHelper).GetProperty(nameof(AppShutdownHelper.IsExiting))!.SetValue(null, false);
    }

    [AvaloniaFact]
    public async Task CheckNowSaysCurrentCantCheckOrOffersTheNewVersion()
    {
        var (window, _) = await Dashboard("checknow@example.com");
        var current = Desk.Capture<UpdateNotRequired>();
        var offered = Desk.Capture<UpdateAvailableWindow>();
        var cant = Desk.Capture<UpdateCantCheckWindow>();
        var check = Find<Profil>(window).btn_check_update;

        Publish(AppInfo.Version);
        Click(check);
        await Desk.Until(() => current.Count == 1);
        current[0].Close();

        Publish("9.1.0");
        Click(check);
        await Desk.Until(() => offered.Count == 1);
        offered[0].Close();

        // With the server gone, the check cannot reach it and must show the cant-check window. The
        // finally restarts it so later tests have a server.
        Services.Server!.Kill();
        Services.Server.WaitForExit();
        try
        {
            Click(check);
            await Desk.Until(() => cant.Count == 1);
            cant[0].Close();
        }
        finally
        {
            await Services.RestartServerAsync();
        }
        SignInTests.Close(window);
    }

    [AvaloniaFact]
    public async Task PeriodicCheckOffersAVersionPublishedWhileRunning()
    {
        var (window, _) = await Dashboard("periodic@example.com");
        var offered = Desk.Capture<UpdateAvailableWindow>();
        UpdateCheckService.Stop();
        // A 300 ms interval gives about two checks in the 700 ms wait, and neither may offer
        // anything before 9.3.0 is published. The finally puts back the one-hour interval.
        UpdateCheckService.Interval = TimeSpan.FromMilliseconds(300);
        UpdateCheckService.Start();
        try
        {
            await Task.Delay(700);
            Assert.Empty(offered);
            Publish("9.3.0");
            await Desk.Until(() => offered.Count == 1);
            offered[0].Close();
        }
        finally
        {
            UpdateCheckService.Stop();
            UpdateCheckService.Interval = TimeSpan.FromHours(1);
        }
        SignInTests.Close(window);
    }

    [AvaloniaFact]
    public async Task PrereleaseInstallShowsTheBadge()
    {
        await Desk.SignOut();
        // Same version as the running app, so the badge is checked without an update being
        // offered.
        Publish(AppInfo.Version, zip: "Zaldelin-prerelease.zip");
        var window = await SignInTests.Start(untilAScreenShows: false);
        var badge = window.GetVisualDescendants().OfType<Border>().Single(b => b.Classes.Contains("PrereleaseBadge"));
        await Desk.Until(() => window.vm.IsRunningPrerelease && badge.IsVisible);
        SignInTests.Close(window);
    }
}
