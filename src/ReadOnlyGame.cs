/*
 * Guards a launch against a changed or busy installation: each check either returns quietly or
 * throws an IOException carrying the NeedsUpdate message, and RefuseWrite always throws it.
 * GameRunning reports whether any process with one of the listed game names exists.
 * NoPendingWrites requires every update journal to be settled and the plan, lock and helper files
 * to be present. SameLauncher requires the installed version to equal the version of the entry the
 * channel selects.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ZENNEVIK.Launcher;

/// <summary>Read-only start boundary; every unsafe case is neutral rather than a mutation.</summary>
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ReadOnlyGame
{
    internal const string NeedsUpdate = "Close all matching game EXE processes: second launch requires an unchanged verified installation";
    internal static void RefuseWrite() => throw new IOException(NeedsUpdate);
    internal static bool GameRunning()
    {
        foreach (string name in new[] { "ZENNEVIK", "ZENNEVIK2025", "ZENNEVIK2025-ZHTW", "ELREFEN RO", "GGEZRO", "GGEZRO（更新失敗時使用）" })
        {
            Process[] processes = Process.GetProcessesByName(name);
            // Every Process returned is disposed, even when a match ends the search early.
            try { if (processes.Length != 0) return true; }
            finally { foreach (Process process in processes) process.Dispose(); }
        }
        return false;
    }
    internal static void NoPendingWrites(string install, string client, JsonNode config)
    {
        if (File.Exists(Trust.Safe(install, ".zennevik-launcher/self/resume-repair"))) throw new IOException(NeedsUpdate);
        foreach (string path in new[] { Trust.Safe(install, ".zennevik-launcher/self/active.json"),
            Trust.Safe(install, ".zennevik-launcher/registration-text-state/active.json"), Trust.Safe(client, ".zennevik-update/active.json") })
            if (File.Exists(path))
            {
                // A journal over 2 MiB is refused unread; otherwise only the committed and
                // rolled_back statuses count as settled, so a missing status or a JSON null also
                // throws.
                if (new FileInfo(path).Length > 2097152) throw new IOException(NeedsUpdate);
                string? state = (string?)JsonNode.Parse(File.ReadAllBytes(path))?["status"];
                if (state != "committed" && state != "rolled_back") throw new IOException(NeedsUpdate);
            }
        foreach (string path in new[] { ".zennevik-launcher/patcher-plan.json", ".zennevik-launcher/game-runtime.lock" })
            if (!File.Exists(Trust.Safe(client, path))) throw new IOException(NeedsUpdate);
        if (LauncherUpdate.Layout(config) == "game-subdir")
        {
            string helper = Trust.Safe(install, RootFallback.Name);
            // In the game-subdir layout the root helper must match its expected size before the
            // costlier SHA-256 comparison against the lowercase hex digest.
            if (!File.Exists(helper) || new FileInfo(helper).Length != RootFallback.Size) throw new IOException(NeedsUpdate);
            using FileStream stream = File.OpenRead(helper);
            if (Convert.ToHexStringLower(SHA256.HashData(stream)) != RootFallback.Sha256) throw new IOException(NeedsUpdate);
        }
    }
    internal static void SameLauncher(JsonNode channel, JsonNode config)
    {
        // Exact verified installation only: the selected entry must match the installed version.
        int entry = (int)(config["entry_migration"] ?? 0);
        // A missing entry_migration counts as 0; the value goes to Select both as the flag for 1
        // or more and as the entry number itself.
        JsonNode? expected = LauncherUpdate.Select(channel, LauncherUpdate.Layout(config), entry >= 1, entry);
        if (expected == null || (string)expected["version"]! != (string)config["version"]!) throw new IOException(NeedsUpdate);
    }
}
