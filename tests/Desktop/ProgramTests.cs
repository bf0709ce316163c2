using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Zaldelin.Shared.IPC;
using Zaldelin.Shared.Models;
using Process = System.Diagnostics.Process;

namespace Zaldelin.Tests.Desktop;

/// <summary>
/// The built program started as a person starts it, on the X display (xvfb-run), each with folders of
/// its own so that its daemon and single-instance lock are its own.
/// </summary>
public sealed class ProgramTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets fresh folders.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("program").FullName;
    private readonly List<Process> _started = [];
    private string Bin { get; } = Path.Combine(Services.RepoRoot, "BelbeTec", "bin", "Debug", "net10.0");

    private Process Run(string file, params (string Name, string Value)[] settings)
    {
        var start = new ProcessStartInfo(file) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var (name, value) in settings) start.Environment[name] = value;
        // These are set after the given settings and override any of the same name. TMPDIR places
        // the daemon's socket under this home, where Ask looks for it.
        foreach (var (name, folder) in new[] { ("TMPDIR", "tmp"), ("XDG_DATA_HOME", "data"), ("XDG_CONFIG_HOME", "config") })
            start.Environment[name] = Directory.CreateDirectory(Path.Combine(_home, folder)).FullName;
        var process = Process.Start(start)!;
        _started.Add(process);
        return process;
    }

    /// <summary>
    /// One request to this program's daemon; null when nothing answers.
    /// </summary>
    private IpcMessage? Ask(IpcMessage request)
    {
        try
        {
            using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            // .NET named pipes on Unix are socket files in the temp folder with the CoreFxPipe_
            // prefix.
            socket.Connect(new UnixDomainSocketEndPoint(Path.Combine(_home, "tmp", "CoreFxPipe_zaldelin-daemon")));
            using var stream = new NetworkStream(socket);
            // One JSON request per line, answered by one JSON line.
            stream.Write(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request) + "\n"));
            var line = new StreamReader(stream).ReadLine();
            return line is null ? null : JsonSerializer.Deserialize<IpcMessage>(line);
        }
        catch (SocketException) { return null; }
    }

    private static bool Wait(Func<bool> done, int seconds = 30)
    {
        var clock = Stopwatch.StartNew();
        // Returns false instead of throwing so that the caller's assert reports the failure.
        while (!done()) { if (clock.Elapsed.TotalSeconds > seconds) return false; Thread.Sleep(200); }
        return true;
    }

    private static List<(int X, int Y)> Windows(Process process)
    {
        // Needs the X display; only visible windows of this process are listed.
        var search = Process.Start(new ProcessStartInfo("xdotool", $"search --onlyvisible --pid {process.Id}") { RedirectStandardOutput = true })!;
        var ids = search.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        search.WaitForExit();
        return ids.Select(id =>
        {
            var geometry = Process.Start(new ProcessStartInfo("xdotool", $"getwindowgeometry --shell {id}") { RedirectStandardOutput = true })!;
            // --shell prints KEY=VALUE lines; only X and Y are read.
            var values = geometry.StandardOutput.ReadToEnd().Split('\n').Where(l => l.Contains('=')).ToDictionary(l => l.Split('=')[0], l => l.Split('=')[1]);
            return (int.Parse(values["X"]), int.Parse(values["Y"]));
        }).ToList();
    }

    private static void ClickAt(int x, int y) => Process.Start("xdotool", $"mousemove {x} {y} click 1")!.WaitForExit();

    public void Dispose()
    {
        // The daemon is asked to stop first; anything started here that is still running is then
        // killed.
        Ask(IpcMessage.For(IpcCommand.Shutdown));
        foreach (var process in _started.Where(p => !p.HasExited)) process.Kill();
    }

    [Fact]
    public void WithoutTheDaemonBinaryTheProgramSaysSoAndExitsWithCode1()
    {
        var copy = Path.Combine(_home, "bin");
        // cp -al hard-links the build into the copy, so deleting the daemon there leaves the
        // shared build output untouched.
        Process.Start("cp", ["-al", Bin, copy])!.WaitForExit();
        foreach (var daemon in Directory.GetFiles(copy, "Zaldelin Daemon*")) File.Delete(daemon);
        var program = Run(Path.Combine(copy, "Zaldelin Desktop"));
        // Exit code 1 is the program reporting that the daemon is missing.
        Assert.True(program.WaitForExit(40000));
        Assert.Equal(1, program.ExitCode);
    }

    [Fact]
    public void ASecondCopyShowsOnlyTheNoticeAndClosingItLeavesTheFirstRunning()
    {
        var first = Run(Path.Combine(Bin, "Zaldelin Desktop"));
        // The first copy's daemon must answer before the second starts, so the second finds the
        // first already running.
        Assert.True(Wait(() => Ask(IpcMessage.For(IpcCommand.Ping))?.Command == IpcCommand.Pong), "the program started its daemon");
        var second = Run(Path.Combine(Bin, "Zaldelin Desktop"));
        Assert.True(Wait(() => Windows(second).Count == 1));
        var notice = Windows(second)[0];
        ClickAt(notice.X + 175, notice.Y + 158);
        Assert.True(second.WaitForExit(15000));
        // Gives the first copy time to exit if closing the second took it down too.
        Thread.Sleep(1000);
        Assert.False(first.HasExited);
    }

    [Fact]
    public void ExitTellsTheDaemonToShutDownThenTheProgramExits()
    {
        var daemon = Run(Path.Combine(Bin, "Zaldelin Daemon"));
        Assert.True(Wait(() => Ask(IpcMessage.For(IpcCommand.Ping))?.Command == IpcCommand.Pong));
        // A saved user with AutoLogin 1 makes the program open signed in.
        Ask(IpcMessage.For(IpcCommand.SaveUserInfo, new User { Email = "exit@example.com", Name = "Eva", Lastname = "Kos", AutoLogin = 1 }));
        var program = Run(Path.Combine(Bin, "Zaldelin Desktop"));
        Assert.True(Wait(() => Windows(program).Count == 1));
        var main = Windows(program)[0];
        // The profile menu (top right of the signed-in dashboard), then its Exit item.
        Assert.True(Wait(() => { ClickAt(main.X + 1150, main.Y + 81); Thread.Sleep(700); return Windows(program).Count == 2; }));
        ClickAt(main.X + 1053, main.Y + 318);
        // The daemon must exit on the program's request before the program itself exits with 0.
        Assert.True(daemon.WaitForExit(15000));
        Assert.True(program.WaitForExit(15000));
        Assert.Equal(0, program.ExitCode);
    }

    [Fact]
    public void AReplayedSessionPrintsALinePerStepAndExitsByItsOutcome()
    {
        // A daemon already running is used, not started by the program, so the program's output ends when it exits.
        Run(Path.Combine(Bin, "Zaldelin Daemon"));
        Assert.True(Wait(() => Ask(IpcMessage.For(IpcCommand.Ping))?.Command == IpcCommand.Pong));
        (int Code, string Printed) Replay(string script)
        {
            var program = Run(Path.Combine(Bin, "Zaldelin Desktop"), ("AVA_DEVTOOLS_REPLAY", Path.Combine(_home, script)), ("AVA_DEVTOOLS_AUTO_OPEN", "1"));
            var printed = program.StandardOutput.ReadToEnd();
            Assert.True(program.WaitForExit(60000));
            return (program.ExitCode, printed);
        }
        const string check = """{"steps":[{"kind":"check","check":"property","target":{"window":"MainWindow","type":"Border","name":"RootBorder"},"property":"IsVisible","expect":"True"}]}""";
        File.WriteAllText(Path.Combine(_home, "pass.json"), check);
        var (code, printed) = Replay("pass.json");
        Assert.Equal(0, code);
        Assert.Contains("REPLAY PASS 1. ✓ Border #RootBorder.IsVisible is True\nREPLAY 1 pass, 0 fail  (pass.json)", printed);

        // "True" occurs only as the expected value, so this flips just the expectation.
        File.WriteAllText(Path.Combine(_home, "fail.json"), check.Replace("True", "False"));
        (code, printed) = Replay("fail.json");
        Assert.Equal(1, code);
        Assert.Contains("REPLAY FAIL 1. ✓ Border #RootBorder.IsVisible is False\nREPLAY      IsVisible is True, and the session expected False.", printed);
        Assert.Contains("REPLAY      screenshot: " + Path.Combine(_home, "session-step-1.png"), printed);
        Assert.True(File.Exists(Path.Combine(_home, "session-step-1.png")));

        File.WriteAllText(Path.Combine(_home, "broken.json"), "{ not json");
        // Unparseable JSON exits with 2, as against 1 for a failed check.
        Assert.Equal(2, Replay("broken.json").Code);
        Assert.Contains("REPLAY FAIL cannot read missing.json", Replay("missing.json").Printed);
    }
}
