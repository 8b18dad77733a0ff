/*
 * Restores a fixed set of x86 runtime DLLs and license files in a game client folder from
 * resources embedded in the assembly. Ensure validates the embedded manifest, holds an exclusive
 * lock file, and finds files whose size or Trust.Hex value differs from the manifest. Only those
 * are rewritten, each via a temporary file, and the refuse-game callback runs first. It returns
 * the number rewritten, or 0 when all match.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ZENNEVIK.Launcher;

internal static class GameRuntime
{
    private static readonly HashSet<string> Paths = new(new[] { "D3DX9_43.dll", "D3DCompiler_43.dll", "msvcp140.dll", "vcruntime140.dll", "concrt140.dll", "msvcr110.dll",
        "Licenses/DirectX-D3DX-LICENSE.txt", "Licenses/Runtime-NOTICE.txt", "Licenses/VisualCpp2012-LICENSE.rtf" });

    private static byte[] Resource(string name)
    {
        using Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("game-runtime." + name) ?? throw new InvalidDataException("GAME_RUNTIME_RESOURCE");
        using MemoryStream output = new();
        input.CopyTo(output);
        return output.ToArray();
    }

    internal static int Ensure(string client, Action? refuseGame = null)
    {
        JsonNode manifest = JsonNode.Parse(Resource("manifest.json"))!;
        JsonArray files = manifest["files"]!.AsArray();
        // The row count check plus SetEquals rejects a manifest with duplicate, missing or extra
        // paths.
        if ((int?)manifest["schema"] != 1 || (string?)manifest["architecture"] != "x86" || files.Count != Paths.Count || !Paths.SetEquals(files.Select(r => (string?)r!["path"])!)) throw new InvalidDataException("GAME_RUNTIME_MANIFEST");
        string state = Trust.Safe(client, ".zennevik-launcher");
        Directory.CreateDirectory(state);
        using FileStream transaction = new(Trust.Safe(state, "game-runtime.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        bool Same(JsonNode row) { string path = Trust.Safe(client, (string)row["path"]!); return File.Exists(path) && new FileInfo(path).Length == (long)row["size"]! && Trust.Hex(File.ReadAllBytes(path)) == (string)row["sha256"]!; }
        JsonNode[] missing = files.Where(r => !Same(r!)).Select(r => r!).ToArray();
        if (missing.Length == 0) return 0;
        (refuseGame ?? LauncherUpdate.RefuseGame)();
        var prepared = missing.Select(row => (row, bytes: Resource((string)row["resource"]!))).ToArray();
        // Every needed resource is verified before any write, so a bad embedded copy leaves the
        // client folder unchanged.
        if (prepared.Any(p => p.bytes.Length != (long)p.row["size"]! || Trust.Hex(p.bytes) != (string)p.row["sha256"]!)) throw new InvalidDataException("GAME_RUNTIME_CHECKSUM");
        foreach (var item in prepared)
        {
            (refuseGame ?? LauncherUpdate.RefuseGame)();
            string destination = Trust.Safe(client, (string)item.row["path"]!);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            string temporary = Trust.Safe(client, (string)item.row["path"]! + "." + Guid.NewGuid().ToString("N") + ".tmp");
            // Flush(true) puts bytes on disk before the move replaces the destination; finally
            // removes the temporary file if the move never happened.
            try { using (FileStream output = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(item.bytes); output.Flush(true); } File.Move(temporary, destination, true); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        // Rechecks every row to catch files altered during the writes.
        if (files.Any(r => !Same(r!))) throw new IOException("GAME_RUNTIME_CHANGED");
        return missing.Length;
    }
}
