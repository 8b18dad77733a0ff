using System.Text;
using System.Text.Json.Nodes;

namespace ZENNEVIK.Launcher.Tests;

/// <summary>
/// The launcher self-update as Engine.Run and the helper's Handover run it. StartHelper and
/// Handover need the launcher's own executable and Windows, so their steps are called here.
/// </summary>
[Collection("patch server")]
public class LauncherUpdateTests(PatchServer server)
{
    [Fact]
    public async Task SelfUpdateIsStagedAppliedAndRecovered()
    {
        string install = PatchServer.Install(), entry = Path.Combine(install, LauncherUpdate.LegacyEntry);
        File.WriteAllText(entry, "launcher 1.0.0");
        // A schema 2 manifest for the flat layout listing exactly the paths LauncherUpdate.Allowed
        // names: only the launcher itself changes.
        var payload = new Dictionary<string, byte[]> { [LauncherUpdate.LegacyEntry] = Encoding.UTF8.GetBytes("launcher 1.1.0") };
        foreach (string path in new[] { "runtime/python.exe", "tools/client_launcher_worker.py", "patcher-plan.json" })
            payload[".zennevik-launcher/" + path] = File.ReadAllBytes(Path.Combine(install, ".zennevik-launcher", path));
        Assert.True(LauncherUpdate.Allowed(install).SetEquals(payload.Keys));
        var files = new JsonArray(payload.Select(p => (JsonNode)PatchServer.Row(p.Key, p.Value)).ToArray());
        var (baseUrl, pin) = server.Release(new JsonObject { ["schema"] = 2, ["layout"] = "flat", ["version"] = "1.1.0", ["files"] = files }, payload);
        byte[] channel = server.Publish(1, "2.0.0", new Dictionary<string, byte[]>(), change: c => c["launchers"] = new JsonObject
        {
            ["flat"] = new JsonObject { ["layout"] = "flat", ["version"] = "1.1.0", ["base_url"] = baseUrl, ["manifest_sha256"] = pin }
        });
        using var engine = PatchServer.Engine(install);

        string? id = await LauncherUpdate.PrepareTransaction(install, channel, PatchServer.Sign(channel, channel), engine.Config, PatchServer.Http(), _ => { });
        string transaction = Path.Combine(install, ".zennevik-launcher", "self", "transactions", id!);
        Assert.Equal("launcher 1.1.0", File.ReadAllText(Path.Combine(transaction, "staged", LauncherUpdate.LegacyEntry)));
        Assert.Equal("launcher 1.0.0", File.ReadAllText(entry));

        // Handover's "apply".
        var journal = JsonNode.Parse(File.ReadAllBytes(Path.Combine(transaction, "prepared.json")))!;
        Assert.Equal(LauncherUpdate.LegacyEntry, LauncherUpdate.ApplyPrepared(install, journal, transaction));
        Assert.Equal("launcher 1.1.0", File.ReadAllText(entry));
        Assert.False(LauncherUpdate.Pending(install));

        // An apply interrupted before its commit leaves the state "applying": the next start sees
        // it pending, and Handover's "recover" restores the old launcher from the state file.
        string state = Path.Combine(install, ".zennevik-launcher", "self", "active.json");
        var interrupted = JsonNode.Parse(File.ReadAllBytes(state))!;
        interrupted["status"] = "applying";
        File.WriteAllText(state, interrupted.ToJsonString());
        Assert.True(LauncherUpdate.Pending(install));
        LauncherUpdate.Restore(install, JsonNode.Parse(File.ReadAllBytes(state))!);
        Assert.Equal("launcher 1.0.0", File.ReadAllText(entry));
        Assert.False(LauncherUpdate.Pending(install));
    }
}
