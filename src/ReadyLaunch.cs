/*
 * Checks a bootstrap tree against a hash-pinned plan and keeps its files open for later rechecks.
 * Verify hashes the plan and each file it lists, and rejects unlisted files under runtime or
 * tools. Valid then compares recorded metadata, config text and inventory with what Verify saw,
 * and returns false until Bind sets Channel.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZENNEVIK.Launcher;

internal sealed class ReadyLaunch : IDisposable
{
    readonly string root, config;
    internal byte[]? Channel { get; private set; }
    readonly List<FileStream> leases = [];
    readonly Dictionary<string,(long Length,long LastWrite,long Created,FileAttributes Attributes)> marks = new();

    private ReadyLaunch(string root, JsonNode config)
    {
        this.root = root;
        this.config = config.ToJsonString();
    }

    internal static ReadyLaunch Verify(string root, JsonNode config)
    {
        var value = new ReadyLaunch(root, config);
        try
        {
            byte[] plan = value.Open("patcher-plan.json", (string)config["plan_sha256"]);
            var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var node in JsonNode.Parse(plan)!["bootstrap_files"]!.AsArray())
            {
                string relative = (string)node!["path"];
                // Paths are compared ignoring case, so a repeated entry fails the whole check.
                if (!allowed.Add(relative)) throw new InvalidDataException("BOOTSTRAP");
                value.Open(relative, (string)node["sha256"], (long)node["size"]);
            }
            // Every file found under runtime and tools must appear in the plan, also compared
            // ignoring case.
            foreach (string relative in value.Inventory())
                if (!allowed.Contains(relative)) throw new InvalidDataException("BOOTSTRAP");
            return value;
        }
        catch
        {
            // Closes the streams already opened before the exception propagates.
            value.Dispose();
            throw;
        }
    }

    byte[] Open(string relative, string hash, long? size = null)
    {
        string path = Trust.Safe(root, relative);
        var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The stream is added before the checks so Dispose closes it even when a check throws.
        // Holding it with FileShare.Read blocks writers for as long as the lease lasts.
        leases.Add(stream);
        if (size != null && stream.Length != size) throw new InvalidDataException("BOOTSTRAP");
        // HashData reads to the end, so the plan's bytes are read again from position zero below.
        // The expected hex must be lowercase.
        if (Convert.ToHexStringLower(SHA256.HashData(stream)) != hash) throw new InvalidDataException("BOOTSTRAP");
        marks.Add(relative, Mark(path));
        if (relative != "patcher-plan.json") return [];
        stream.Position = 0;
        using var result = new MemoryStream();
        stream.CopyTo(result);
        return result.ToArray();
    }

    static (long,long,long,FileAttributes) Mark(string path)
    {
        var info = new FileInfo(path);
        return (info.Length, info.LastWriteTimeUtc.Ticks, info.CreationTimeUtc.Ticks, info.Attributes);
    }

    IEnumerable<string> Inventory()
    {
        foreach (string parent in new[] { "runtime", "tools" })
            foreach (string path in Directory.EnumerateFileSystemEntries(Trust.Safe(root, parent), "*", SearchOption.AllDirectories))
            {
                string relative = Path.GetRelativePath(root, path).Replace('\\', '/');
                Trust.Safe(root, relative);
                // Directories are walked but only files are yielded, as forward-slash paths
                // relative to root.
                if (File.Exists(path)) yield return relative;
            }
    }

    internal void Bind(byte[] channel) => Channel = channel.ToArray();
    internal bool Valid(JsonNode current)
    {
        // Any change to the serialized config text, or a disposed instance, makes the launch
        // invalid.
        if (Channel == null || current.ToJsonString() != config || leases.Count == 0) return false;
        try
        {
            if (marks.Any(row =>
            {
                var current = Mark(Trust.Safe(root, row.Key));
                return current != row.Value;
            })) return false;
            var actual = Inventory().ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The plan sits outside runtime and tools, so it is left out of the comparison. Any
            // added or removed file makes the sets differ.
            return actual.SetEquals(marks.Keys.Where(k => k != "patcher-plan.json"));
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
    /// <summary>
    /// Clearing Channel makes any later Valid call return false.
    /// </summary>
    public void Dispose() { foreach (var stream in leases) stream.Dispose(); leases.Clear(); Channel = null; }
}
