/*
 * Checks the deep startup capture's early refusals and the advanced capture's size limit on the
 * game file. The first test calls the real DeepStartup.Capture with one temporary folder as both
 * launcher root and client, and checks that neither missing consent nor a channel whose release
 * version differs from the attempt's game version leaves anything on disk. The second drives
 * AdvancedStartup.Capture with an injected process opener and event reader, so that the size of
 * the game file decides the outcome.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.Win32.SafeHandles;

namespace ZENNEVIK.Launcher.Tests;

public class DeepStartupTests
{
    /// <summary>
    /// The same 64-character hex values appear in the attempt, the launcher record and the channel,
    /// so all three agree; Pin is also the gamePin that Capture receives.
    /// </summary>
    const string Pin = "1111111111111111111111111111111111111111111111111111111111111111";
    const string Plan = "2222222222222222222222222222222222222222222222222222222222222222";
    const string Manifest = "3333333333333333333333333333333333333333333333333333333333333333";

    /// <summary>
    /// Each call makes a fresh attempt_id, which lets the first test check that the id is echoed
    /// back.
    /// </summary>
    static JsonObject Attempt() => new()
    {
        ["attempt_id"] = Guid.NewGuid().ToString("N"), ["pid"] = 4242, ["creation_filetime"] = 133000000000000000L,
        ["expected_game_sha256"] = Pin, ["game_version"] = "2.0.0", ["launcher_version"] = "1.0.0",
        ["plan_sha256"] = Plan, ["published_manifest_sha256"] = Manifest
    };
    static JsonObject Launcher() => new() { ["version"] = "1.0.0", ["plan_sha256"] = Plan, ["layout"] = "flat" };
    static JsonNode Channel(string version) => new JsonObject
    {
        ["launchers"] = new JsonObject { ["flat"] = new JsonObject { ["version"] = "1.0.0", ["manifest_sha256"] = Manifest } },
        ["release"] = new JsonObject { ["version"] = version, ["manifest_sha256"] = Manifest }
    };

    [Fact]
    public void NothingIsOpenedOrWrittenWithoutConsentOrAVerifiedRelease()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        var attempt = Attempt();
        // This sets up the test's premise: the attempt is bound under the 2.0.0 channel, so the
        // second case differs from it only in the 9.9.9 release version.
        Assert.True(AdvancedStartup.Trusted(PlayHistory.Sanitize(attempt), Channel("2.0.0"), Pin, Launcher()));
        // Opening the process would call Win32 here and throw; both cases return before that.
        foreach (var (consented, channel, reason) in new[] { (false, Channel("2.0.0"), "consent_not_given"), (true, Channel("9.9.9"), "attempt_not_bound_to_verified_release") })
        {
            var result = DeepStartup.Capture(root, root, attempt, channel, Pin, consented, 1, Launcher());
            // The status is still the initial not_collected because the early return never
            // overwrites it.
            Assert.Equal("not_collected", (string?)result.Summary["status"]);
            Assert.Equal(reason, (string?)result.Summary["reason"]);
            Assert.Equal((string?)attempt["attempt_id"], (string?)result.Summary["attempt_id"]);
            // last_attempt is set only after the trust check passes, so its absence shows that the
            // early return was taken.
            Assert.Null(result.Summary["last_attempt"]);
            Assert.Null(result.Folder);
            Assert.Contains("\"status\": \"not_collected\"", DeepStartup.Share(result.Summary));
        }
        // Neither call created the diagnostics folder or anything else under the root.
        Assert.Empty(Directory.EnumerateFileSystemEntries(root));
    }

    [Fact]
    public async Task AnOversizedGameFileEndsTheAdvancedCaptureAsNotCollected()
    {
        string client = Directory.CreateTempSubdirectory().FullName;
        // The file is one byte past 64 MiB, the smallest size the limit refuses, and SetLength
        // makes it without writing any content.
        using (var game = File.Create(Path.Combine(client, "ELREFEN RO.exe"))) game.SetLength(64 * 1048576L + 1);
        // The opener ignores the client, pid and creation time and reports matched with the
        // current process and an empty SafeProcessHandle, so the run reaches the game file check.
        var result = await AdvancedStartup.Capture(client, Attempt(), Channel("2.0.0"), Pin,
            (string _, int _, long _, out string status, out int? error) => { status = "matched"; error = null; return new(Process.GetCurrentProcess(), new SafeProcessHandle()); },
            () => Task.FromResult(new JsonObject { ["status"] = "read" }), Launcher());
        Assert.Equal("not_collected", (string?)result["status"]);
        // The injected event reader's result is still recorded under events, even though the
        // capture ended as not_collected.
        Assert.Equal("read", (string?)result["events"]?["status"]);
        Directory.Delete(client, true);
    }
}
