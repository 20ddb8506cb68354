/*
 * Drives the built launcher end to end: Start runs the wayfinder script from the repository root
 * with HOME in a fresh temporary folder. Each test then checks the exit code, the files written
 * under HOME and the command lines collected in launches.log. The constructor deletes that shared
 * log so a test reads only its own launches, which relies on xUnit running the tests of one class
 * one after another. Settings writes Wayfinder.ini where the launcher reads it, and Press types
 * into the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// One test a job, through the README's start command with HOME in a temporary folder; the
// stand-ins of stubs/ record each start in launches.log beside Wayfinder.exe.
public class JobTests : IDisposable
{
    /// <summary>
    /// Four levels up from the test output folder is the repository root, which holds the wayfinder
    /// script and src.
    /// </summary>
    static readonly string top = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    static readonly string log = Path.Combine(top, "src/bin/Debug/net48/launches.log");
    readonly string home = Path.Combine(Path.GetTempPath(), "wayfinder-" + Guid.NewGuid().ToString("N"));

    public JobTests()
    {
        Directory.CreateDirectory(home);
        File.Delete(log);
    }

    public void Dispose()
    {
        Directory.Delete(home, true);
    }

    Process Start(string arguments, string exitCode = "0")
    {
        // UseShellExecute must be false for EnvironmentVariables to reach the child process.
        var info = new ProcessStartInfo(Path.Combine(top, "wayfinder"), arguments) { UseShellExecute = false };
        info.EnvironmentVariables["HOME"] = home;
        // Without XDG_DATA_HOME the data folder falls under HOME/.local/share, which is where
        // Settings writes.
        info.EnvironmentVariables.Remove("XDG_DATA_HOME");
        // RIFTWILD_EXIT is the status the started game reports;
        // ForwardingHandsCommandLinesToTheGame expects 3 back when the launcher waits for it.
        info.EnvironmentVariables["RIFTWILD_EXIT"] = exitCode;
        return Process.Start(info);
    }

    int Run(string arguments, string exitCode = "0")
    {
        using (Process process = Start(arguments, exitCode))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    static string Tool(string file, string arguments)
    {
        var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process process = Process.Start(info))
        {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }

    // Sends xdotool commands (key, type) to the window once it is on the screen, as a person
    // would press the keys.
    static void Press(params string[] commands)
    {
        // --sync blocks until a window titled exactly Riftwild exists, timeout caps that wait at
        // 60 s, and only the first matching id is used.
        string window = Tool("timeout", "60 xdotool search --sync --name ^Riftwild$").Split('\n')[0];
        Thread.Sleep(1000);
        // The window id goes after the subcommand: "key F7 Down" becomes "key --window 123 F7
        // Down".
        foreach (string command in commands) Tool("xdotool", command.Insert(command.IndexOf(' '), " --window " + window));
    }

    // The programs run on after Wayfinder exits, so their lines are awaited.
    static string[] Launches(int count)
    {
        // Polls every 100 ms for up to 10 s until count lines exist, then returns whatever is
        // there so the assertion shows any shortfall.
        for (int wait = 0; wait < 100 && (!File.Exists(log) || File.ReadAllLines(log).Length < count); wait++) Thread.Sleep(100);
        return File.ReadAllLines(log);
    }

    void Settings(params string[] lines)
    {
        string data = Path.Combine(home, ".local/share/Riftwild");
        Directory.CreateDirectory(data);
        File.WriteAllLines(Path.Combine(data, "Wayfinder.ini"), lines);
    }

    [Fact]
    public void SelfCheckPassesEveryRouteAndResumesTheThirdSlot()
    {
        string saves = Path.Combine(home, "Saved", "SaveGames");
        Directory.CreateDirectory(saves);
        File.WriteAllText(Path.Combine(saves, "NinthBell-3.json"), "{\"version\": 2, \"mission\": 40, \"region\": 4, \"seed\": 836207}");

        Assert.Equal(0, Run("-MenuTest " + home));

        // -MenuTest writes problems to failure.txt and the checked routes to checked.txt inside
        // the given folder.
        Assert.False(File.Exists(Path.Combine(home, "failure.txt")));
        string[] routes = File.ReadAllLines(Path.Combine(home, "checked.txt"));
        Assert.StartsWith("Riftwild Game.exe -NinthBell -RiftSlot=2 -RiftQuality=", routes[0]);
        Assert.Contains(routes, route => route.StartsWith("Riftwild Game.exe -NinthBell -RiftSlot=1 -RiftEra=2 -RiftSeed=836207 "));
        Assert.Contains("Play with Friends.cmd ", routes);
        Assert.Contains("Timebreak\\competitive\\Play-Timebreak.cmd ", routes);
        // Machine's RAM is this machine's, in MiB.
        ulong kib = ulong.Parse(File.ReadLines("/proc/meminfo").First().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);
        // MemTotal is in kB, so shifting by 10 gives MiB: 16384000 >> 10 = 16000.
        Assert.Equal("Unknown adapter / 0 MiB VRAM / " + (kib >> 10) + " MiB RAM", routes.Last());
        foreach (string report in new[] { "friends-checked.txt", "editions-checked.txt", "music-checked.txt" })
            Assert.True(File.Exists(Path.Combine(home, report)), report);
        // Checking starts nothing.
        Assert.False(File.Exists(log));
    }

    [Fact]
    public void PreviewWritesTheWholeLoop()
    {
        Assert.Equal(0, Run("-MenuPreview " + home));

        string[] frames = Directory.GetFiles(home, "*.bmp").Select(Path.GetFileName).OrderBy(name => name).ToArray();
        // Four-digit zero padding makes name order equal frame order, from 0000.bmp to 1169.bmp.
        Assert.Equal(Enumerable.Range(0, 1170).Select(frame => frame.ToString("D4") + ".bmp"), frames);
        using (var reader = new BinaryReader(File.OpenRead(Path.Combine(home, "1169.bmp"))))
        {
            // In a BMP, offset 18 holds the width and offset 22 the height, as 32-bit integers.
            reader.BaseStream.Position = 18;
            Assert.Equal(1280, reader.ReadInt32());
            Assert.Equal(720, reader.ReadInt32());
        }
    }

    [Fact]
    public void MenuWindowExploresTheValleyWithTheSavedOptions()
    {
        // The lines are quality, resolution, frame cap, adaptive, window mode and Aurora; 45 and
        // Off become -RiftFPS=45 -RiftAdaptive=0.
        Settings("Balanced", "1600 x 900", "45", "Off", "Windowed", "Aurora=On");
        using (Process window = Start(""))
        {
            Press("key F7 Down Down Down Return");
            Assert.True(window.WaitForExit(30000), "the window stays open");
        }

        Assert.Equal("Music=On", File.ReadAllText(Path.Combine(home, ".local/share/Riftwild/MenuMusic.ini")));
        // No -RiftAurora is added although Aurora=On, because the plain launch carries no
        // -NinthBell.
        Assert.Equal(new[] { "Riftwild Game.exe -RiftQuality=Balanced -RiftFPS=45 -RiftAdaptive=0 -d3d11 -ResX=1600 -ResY=900 -windowed" }, Launches(1));
    }

    [Fact]
    public void SaveListGeneratesAWorldInAnEmptySlot()
    {
        // An Auto cap and adaptive On become -RiftFPS=0 -RiftAdaptive=1.
        Settings("High", "1920 x 1080", "Auto", "On", "Fullscreen", "Aurora=On");
        string saves = Path.Combine(home, ".local/share/Riftwild/Saved/SaveGames");
        Directory.CreateDirectory(saves);
        File.WriteAllText(Path.Combine(saves, "NinthBell.json"), "{\"version\": 1, \"mission\": 192}");
        // AtlasSlot.txt names slot 3, which reaches the game as -RiftSlot=3.
        File.WriteAllText(Path.Combine(saves, "AtlasSlot.txt"), "3");
        using (Process window = Start("-Worlds"))
        {
            // The focus starts on the fourth slot; Right steps the era to Modern city.
            Press("key Return Right Down", "type 4242", "key Return");
            Assert.True(window.WaitForExit(30000), "the window stays open");
        }

        Assert.Equal(new[] { "Riftwild Game.exe -NinthBell -RiftSlot=3 -RiftEra=2 -RiftSeed=4242 -RiftQuality=High -RiftFPS=0 -RiftAdaptive=1 -d3d11 -ResX=1920 -ResY=1080 -fullscreen -RiftAurora" }, Launches(1));
    }

    [Fact]
    public void ForwardingHandsCommandLinesToTheGame()
    {
        Settings("High", "1920 x 1080", "60", "Off", "Windowed", "Aurora=On");
        const string options = " -RiftQuality=High -RiftFPS=60 -RiftAdaptive=0 -d3d11 -ResX=1920 -ResY=1080 -windowed";

        Assert.Equal(0, Run("-NinthBell"));
        Assert.Equal(0, Run("127.0.0.1:7777"));
        Assert.Equal(0, Run("-log -ExecCmds=stat"));
        // With -WaitForChildProcess the game's exit status 3 comes back from the launcher, and
        // only -RiftAurora is appended.
        Assert.Equal(3, Run("-NinthBell -WaitForChildProcess", "3"));
        Assert.Equal(0, Run("-Timebreak"));

        // Campaign and address lines gain the saved options, -log lines pass unchanged, and
        // -Timebreak runs Play-Timebreak.cmd instead of the game.
        Assert.Equal(new[]
        {
            "Riftwild Game.exe -NinthBell" + options + " -RiftAurora",
            "Riftwild Game.exe 127.0.0.1:7777" + options,
            "Riftwild Game.exe -log -ExecCmds=stat",
            "Riftwild Game.exe -NinthBell -WaitForChildProcess -RiftAurora",
            "Play-Timebreak.cmd "
        }, Launches(5));
    }
}
