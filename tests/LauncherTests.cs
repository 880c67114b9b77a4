/*
 * Tests a launcher run under mono, with XDG_DATA_HOME pointed at a fresh temporary folder, against
 * the install it leaves there. Each test runs the launcher one or more times, then checks the
 * files under the install folder, the exit code and the client's output line. Runs that should
 * fail show a message box, which RunClosingMessageBoxes closes through xdotool so the process can
 * exit. Dispose deletes the temporary folder after each test.
 */
using System.Diagnostics;
using System.Net.Sockets;
using Xunit;

public class LauncherTests : IDisposable
{
    private const string PayloadId = "b2f0d743159a6ac79d8be244b7a9024fb2b523e83155d75205f6648727177b4a";
    private readonly string dataHome = Directory.CreateTempSubdirectory("starboat-").FullName;
    private string InstallRoot => Path.Combine(dataHome, "StarBoat");
    /// <summary>
    /// The install folder is named after the first 12 characters of the payload id.
    /// </summary>
    private string Target => Path.Combine(InstallRoot, "app-" + PayloadId[..12]);
    private string Core => Path.Combine(Target, "resources", "bin", "xray", "xray.exe");
    /// <summary>
    /// The expected content of this file is the full payload id.
    /// </summary>
    private string Marker => Path.Combine(Target, ".starboat-payload-id");

    public void Dispose() => Directory.Delete(dataHome, recursive: true);

    private Process Start()
    {
        var start = new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "StarBoat.exe"))
        {
            RedirectStandardOutput = true
        };
        // The tests expect the launcher to put its install under this folder, so each test starts
        // with no install.
        start.Environment["XDG_DATA_HOME"] = dataHome;
        return Process.Start(start)!;
    }

    private (int ExitCode, string Output) Run()
    {
        using var launcher = Start();
        // The output is read before WaitForExit so a full pipe buffer can't leave both processes
        // waiting on each other.
        var output = launcher.StandardOutput.ReadToEnd();
        launcher.WaitForExit();
        return (launcher.ExitCode, output);
    }

    private int RunClosingMessageBoxes()
    {
        using var launcher = Start();
        // Presses Return on each window named StarBoat until the launcher exits: the message box
        // closes on it.
        for (var tries = 0; !launcher.WaitForExit(500) && tries < 120; tries++)
        {
            // xdotool prints one window id per line for windows whose name is exactly StarBoat.
            using var search = Process.Start(new ProcessStartInfo("xdotool", "search --name ^StarBoat$")
            {
                RedirectStandardOutput = true
            })!;
            foreach (var window in search.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                Process.Start("xdotool", $"key --window {window} Return")!.WaitForExit();
            }
        }

        // Fails if the loop stopped on its try limit rather than on exit.
        Assert.True(launcher.HasExited);
        return launcher.ExitCode;
    }

    private void AssertClientStarted((int ExitCode, string Output) run)
    {
        Assert.Equal(0, run.ExitCode);
        // The client prints its working directory, so this proves it was started inside Target.
        Assert.Equal("StarBoat client started in " + Target, run.Output.Trim());
    }

    [Fact]
    public void FirstStartUnpacksThePayloadAndStartsTheClient()
    {
        AssertClientStarted(Run());

        Assert.True(File.Exists(Path.Combine(Target, "StarBoat.exe")));
        Assert.True(File.Exists(Core));
        Assert.False(File.Exists(Path.Combine(Target, "payload.zip")));
        Assert.Equal(PayloadId, File.ReadAllText(Marker));
    }

    [Fact]
    public void LaterStartWithAMatchingMarkerUnpacksNothing()
    {
        Run();
        // A trailing newline must still count as a matching marker.
        File.AppendAllText(Marker, Environment.NewLine);
        var old = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(Path.Combine(Target, "StarBoat.exe"), old);

        AssertClientStarted(Run());

        // An unchanged timestamp shows StarBoat.exe was not written again.
        Assert.Equal(old, File.GetLastWriteTimeUtc(Path.Combine(Target, "StarBoat.exe")));
    }

    [Fact]
    public void MissingCoreIsUnpackedAgain()
    {
        Run();
        File.Delete(Core);

        AssertClientStarted(Run());

        Assert.True(File.Exists(Core));
    }

    [Fact]
    public void UnpackCarriesStateOverFromTheNewestOlderInstallWithoutOverwriting()
    {
        void Install(string name, int daysAgo, params string[] items)
        {
            var folder = Path.Combine(InstallRoot, name);
            foreach (var item in items)
            {
                // Names without a dot become folders holding nested/state.txt; names with a dot
                // become files. Each file holds its install's name.
                var file = !item.Contains('.')
                    ? Path.Combine(folder, item, "nested", "state.txt")
                    : Path.Combine(folder, item);
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllText(file, name);
            }
            // Install age comes only from the folder's write time: "app" is newest at 1 day, the
            // target oldest at 4.
            Directory.SetLastWriteTimeUtc(folder, DateTime.UtcNow.AddDays(-daysAgo));
        }
        Install("app", 1, "guiLogs", "guiNConfig.json");
        Install("app-111111111111", 2, "guiConfigs", "guiLogs", "guiNDB.db");
        Install("app-222222222222", 3, "guiConfigs", "guiLogs", "guiNConfig.json", "guiNDB.db");
        Install("app-" + PayloadId[..12], 4, "guiNConfig.json");

        AssertClientStarted(Run());

        // Each item is expected from the newest install that has it: guiLogs from "app",
        // guiConfigs and guiNDB.db from app-111111111111, which is newer than app-222222222222.
        Assert.Equal("app", File.ReadAllText(Path.Combine(Target, "guiLogs", "nested", "state.txt")));
        Assert.Equal("app-111111111111", File.ReadAllText(Path.Combine(Target, "guiConfigs", "nested", "state.txt")));
        Assert.Equal("app-111111111111", File.ReadAllText(Path.Combine(Target, "guiNDB.db")));
        // The target already has guiNConfig.json, so the newer copy in "app" must not overwrite
        // it.
        Assert.Equal("app-" + PayloadId[..12], File.ReadAllText(Path.Combine(Target, "guiNConfig.json")));
    }

    [Fact]
    public void UnpackRetryCarriesOverAFolderWhoseCopyFailedMidway()
    {
        var configs = Path.Combine(InstallRoot, "app", "guiConfigs");
        Directory.CreateDirectory(Path.Combine(configs, "nested"));
        File.WriteAllText(Path.Combine(configs, "nested", "state.txt"), "app");
        // A socket can't be opened for copying, so the copy fails before it reaches nested/.
        using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        socket.Bind(new UnixDomainSocketEndPoint(Path.Combine(configs, "locked.json")));
        Assert.Equal(1, RunClosingMessageBoxes());
        // Disposing the socket doesn't remove its file, so it is deleted here to let the retry
        // copy the folder.
        File.Delete(Path.Combine(configs, "locked.json"));

        AssertClientStarted(Run());

        // The retry must copy nested/ even though the failed run may have left a partial
        // guiConfigs behind.
        Assert.Equal("app", File.ReadAllText(Path.Combine(Target, "guiConfigs", "nested", "state.txt")));
    }

    [Fact]
    public void FailureShowsAMessageBoxAndExitsWithOne()
    {
        // A file at the install root's path stops the launcher from using it as a folder.
        File.WriteAllText(InstallRoot, "");

        Assert.Equal(1, RunClosingMessageBoxes());
        Assert.False(File.Exists(Marker));
    }
}
