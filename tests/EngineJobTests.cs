/*
 * Runs each Engine action end to end against the shared patch server fixture, each test on a fresh
 * copy of the install folder: update, repair, play, settings and the two play reports. Every test
 * publishes the channel it needs before it runs. It then checks the returned status object, the
 * files on disk, CanPlay, and the L-code that Diagnostics.Code gives a failure. The fixture's
 * folder is shared across the collection, so each Publish overwrites channel.json, and a test that
 * publishes nothing sees whatever channel an earlier test left.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace ZENNEVIK.Launcher.Tests;

/// <summary>Each job through Engine as MainWindow joins it, against the stand-in patch server.</summary>
[Collection("patch server")]
public class EngineJobTests(PatchServer server)
{
    /// <summary>
    /// The release has two files, so a first full download counts 2. The game executable is a shell
    /// script that sleeps two seconds before exiting, which gives play a real process to spawn.
    /// </summary>
    static Dictionary<string, byte[]> Game(string version) => new()
    {
        // A short-lived stand-in for the game itself.
        ["ELREFEN RO.exe"] = Encoding.UTF8.GetBytes("#!/bin/sh\nsleep 2\n"),
        ["data/version.txt"] = Encoding.UTF8.GetBytes("game " + version + "\n"),
    };

    /// <summary>
    /// This blocks on Run and returns whatever it throws. ThrowsAny accepts any exception type, so
    /// callers check the code, not the type.
    /// </summary>
    static Exception Fails(Engine engine, string action) => Assert.ThrowsAny<Exception>(() => engine.Run(action).GetAwaiter().GetResult());

    [Fact]
    public async Task UpdateDownloadsTheGameThenFindsItUpToDate()
    {
        server.Publish(1, "2.0.0", Game("2.0.0"));
        string install = PatchServer.Install();
        using var engine = PatchServer.Engine(install);
        JsonNode? shown = null;
        // Channel fires with the published channel JSON, whose notice Publish builds as "Release "
        // plus the version.
        engine.Channel += channel => shown = channel;
        var first = await engine.Run("update");
        Assert.Equal("committed", (string?)first["status"]);
        Assert.Equal(2, (int?)first["downloaded_files"]);
        Assert.Equal("Release 2.0.0", (string?)shown?["notice"]);
        Assert.Equal("game 2.0.0\n", File.ReadAllText(Path.Combine(install, "data", "version.txt")));
        Assert.True(engine.CanPlay);
        // The second run uses the same channel and finds every file already matching, so nothing
        // is downloaded.
        var second = await engine.Run("update");
        Assert.Equal("up_to_date", (string?)second["status"]);
        Assert.Equal(0, (int?)second["downloaded_files"]);
    }

    [Fact]
    public async Task RepairRestoresADamagedGameFile()
    {
        server.Publish(1, "2.0.0", Game("2.0.0"));
        string install = PatchServer.Install();
        using var engine = PatchServer.Engine(install);
        await engine.Run("update");
        string file = Path.Combine(install, "data", "version.txt");
        // Overwriting the file changes its hash against the manifest, so repair has to fetch it
        // again and commit.
        File.WriteAllText(file, "damaged");
        var result = await engine.Run("repair");
        Assert.Equal("committed", (string?)result["status"]);
        Assert.Equal("game 2.0.0\n", File.ReadAllText(file));
    }

    [Fact]
    public async Task PlayStartsTheGameAndRecordsTheAttempt()
    {
        server.Publish(1, "2.0.0", Game("2.0.0"));
        using var engine = PatchServer.Engine(PatchServer.Install());
        var result = await engine.Run("play");
        // What MainWindow.CloseAfterLaunch accepts as a launch.
        Assert.Contains((string?)result["status"], new[] { "up_to_date", "committed" });
        int pid = (int)result["process_id"]!;
        Assert.True(pid > 0);
        string shared = engine.LastPlayReport();
        // The shared report puts a heading before its JSON, so parsing starts at the first brace.
        var last = JsonNode.Parse(shared[shared.IndexOf('{')..])!;
        Assert.Equal(pid, (int?)last["pid"]);
        Assert.Equal("spawn_reported", (string?)last["status"]);
        Assert.Equal("OK", (string?)last["code"]);
    }

    [Fact]
    public async Task RunsRefuseMaintenanceDowngradesBadSignaturesAndStrayBootstrapFiles()
    {
        // One install and engine carry the pinned sequence through every step, so each publish
        // below is judged against the sequence 5 release the maintenance update committed.
        string install = PatchServer.Install();
        using var engine = PatchServer.Engine(install);
        // Maintenance: play is refused; an update prepares the files, but play stays disabled.
        server.Publish(5, "2.0.0", Game("2.0.0"), status: "maintenance");
        Assert.Equal("L401", Diagnostics.Code(Fails(engine, "play")));
        Assert.False(engine.CanPlay);
        Assert.Equal("committed", (string?)(await engine.Run("update"))["status"]);
        Assert.False(engine.CanPlay);
        // A lower sequence after the pinned one is a downgrade.
        server.Publish(4, "2.0.1", Game("2.0.1"));
        Assert.Equal("L204", Diagnostics.Code(Fails(engine, "update")));
        // The same sequence with another release is refused too.
        server.Publish(5, "2.0.1", Game("2.0.1"));
        Assert.Equal("L204", Diagnostics.Code(Fails(engine, "update")));
        // A signature over other bytes does not verify.
        server.Publish(6, "2.0.1", Game("2.0.1"), signed: Encoding.UTF8.GetBytes("{}"));
        Assert.Equal("L301", Diagnostics.Code(Fails(engine, "update")));
        // The refused updates left the committed 2.0.0 files untouched.
        Assert.Equal("game 2.0.0\n", File.ReadAllText(Path.Combine(install, "data", "version.txt")));
        // The problem report carries the failed run's code.
        string report = await engine.CaptureReport();
        // The report carries the latest failed run's code, L301, not the earlier L204.
        Assert.Equal("L301", (string?)JsonNode.Parse(report[report.IndexOf('{')..])!["code"]);
        // A file under tools/ that the bundled plan does not list fails the bootstrap check.
        File.WriteAllText(Path.Combine(install, ".zennevik-launcher", "tools", "extra.py"), "");
        // The channel still carries the bad signature, yet the expected code is L303 rather than
        // L301, so the bootstrap check takes precedence.
        Assert.Equal("L303", Diagnostics.Code(Fails(engine, "update")));
    }

    [Fact]
    public void AFailedRunIsSavedAtItsStageWithLocalPathsRedacted()
    {
        server.Publish(1, "2.0.0", Game("2.0.0"));
        string install = PatchServer.Install();
        // A folder where a bundled runtime file belongs makes the runtime stage fail.
        Directory.CreateDirectory(Path.Combine(install, "msvcp140.dll"));
        using var engine = PatchServer.Engine(install);
        var error = Fails(engine, "update");
        string diagnostics = Path.Combine(install, ".zennevik-launcher", "diagnostics");
        // last-error.json names the stage where the run stopped, along with the same code that
        // Diagnostics.Code gives the thrown error.
        var report = JsonNode.Parse(File.ReadAllBytes(Path.Combine(diagnostics, "last-error.json")))!;
        Assert.Equal("game_runtime", (string?)report["phase"]);
        Assert.Equal(Diagnostics.Code(error), (string?)report["code"]);
        // The local text copy shows <local> in place of the install path, and LastReport contains
        // no install path either.
        string local = File.ReadAllText(Path.Combine(diagnostics, "last-error.local.txt"));
        Assert.Contains("<local>", local);
        Assert.DoesNotContain(install, local);
        Assert.DoesNotContain(install, engine.LastReport);
    }

    [Fact]
    public void SettingsStartsOnlyThePinnedTool()
    {
        string install = PatchServer.Install();
        using var engine = PatchServer.Engine(install);
        string marker = Path.Combine(install, "opensetup.last-run");
        engine.Settings();
        // The test polls for the marker up to 100 times, 50 ms apart, which gives the tool about
        // five seconds to leave it.
        for (int i = 0; i < 100 && !File.Exists(marker); i++) Thread.Sleep(50);
        Assert.True(File.Exists(marker));
        File.Delete(marker);
        // Appending a line changes the tool's hash, so Settings throws L303. The 200 ms wait gives
        // a tool that was wrongly started time to write the marker.
        File.AppendAllText(Path.Combine(install, "opensetup.exe"), "echo changed\n");
        Assert.Equal("L303", Diagnostics.Code(Assert.Throws<InvalidDataException>(engine.Settings)));
        Thread.Sleep(200);
        Assert.False(File.Exists(marker));
    }

    [Fact]
    public async Task ReportsOnAnUnboundAttemptAreNotCollected()
    {
        string install = PatchServer.Install();
        using var engine = PatchServer.Engine(install);
        // Nothing has been played on this fresh install, so no attempt is bound. The advanced
        // report is still saved as latest.json, and the deep report names the collector version
        // and returns no folder.
        string advanced = await engine.AdvancedPlayReport();
        Assert.Contains("\"reason\": \"attempt_not_bound_to_verified_release\"", advanced);
        Assert.True(File.Exists(Path.Combine(install, ".zennevik-launcher", "diagnostics", "advanced171", "latest.json")));
        var deep = await engine.DeepPlayReport();
        Assert.Equal("not_collected", (string?)deep.Summary["status"]);
        Assert.Equal("attempt_not_bound_to_verified_release", (string?)deep.Summary["reason"]);
        Assert.Equal("1.0.0", (string?)deep.Summary["collector_version"]);
        Assert.Null(deep.Folder);
        // DeepBusy is false again once the deep report has finished.
        Assert.False(engine.DeepBusy);
    }
}
