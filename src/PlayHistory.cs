/*
 * Keeps a small durable JSON history of play attempts under the root's diagnostics folder. There
 * is one record per lowercase 32-hex attempt id, plus last.json naming the newest. Begin creates a
 * record, Spawned and Finish fold in reports from the launch, and a hidden child started by
 * SpawnObserver runs Observe to append timed samples of the game process. Begin and Update hold an
 * exclusive history.lock file, pass data through Sanitize so only whitelisted, pattern-checked
 * fields survive, and replace files atomically. Last and ShareLast read the newest record back,
 * falling back to a fixed history_unavailable object.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZENNEVIK.Launcher;

/// <summary>Single bounded durable play story/last-attempt record.
/// Only the exact observer-switch child is allowed to wait after the parent returns.</summary>
[ExcludeFromCodeCoverage]
internal static class PlayHistory
{
    internal const string ObserverSwitch = "--observe-startup171";
    private const int Retained = 3;
    private const int MaxBytes = 64 * 1024;
    /// <summary>
    /// Accepts only 32 hex digits with no dashes or braces, and only in lowercase, so an id maps to
    /// exactly one file name; null or uppercase input gives false.
    /// </summary>
    private static bool Id(string? value) => value != null && Guid.TryParseExact(value, "N", out _) && value == value.ToLowerInvariant();
    private static string Folder(string root) => Trust.Safe(root, ".zennevik-launcher/diagnostics/play171");
    /// <summary>
    /// Validating the id before building the path keeps arbitrary strings out of the file name; an
    /// invalid id throws, which every caller turns into a false or fallback result.
    /// </summary>
    private static string Record(string root, string id) => Id(id) ? Trust.Safe(Folder(root), id + ".json") : throw new IOException("DIAGNOSTIC_ID");
    /// <summary>
    /// Returns null for a missing file, one over 64 KiB, unparsable JSON, or JSON whose top level
    /// is not an object, so callers treat all of these alike.
    /// </summary>
    private static JsonObject? Read(string path) { try { return File.Exists(path) && new FileInfo(path).Length <= MaxBytes ? JsonNode.Parse(File.ReadAllBytes(path)) as JsonObject : null; } catch { return null; } }
    private static void Atomic(string path, JsonObject value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value.ToJsonString());
        // The size limit is checked before anything touches disk and matches the limit Read
        // enforces, so a written record can always be read back.
        if (bytes.Length > MaxBytes) throw new IOException("DIAGNOSTIC_LIMIT");
        string temp = path + "." + Guid.NewGuid().ToString("N");
        // Writing to a uniquely named sibling and then moving it over the target means a reader
        // sees either the old or the new record; the finally removes the temporary file when the
        // write or move fails.
        try { File.WriteAllBytes(temp, bytes); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Accepts a JSON number stored as long, int or uint and checks it against the inclusive range;
    /// strings, fractions and out-of-range values yield null.
    /// </summary>
    private static long? Integer(JsonNode? value, long min = 0, long max = long.MaxValue) { if (value is not JsonValue item) return null; long n; if (item.TryGetValue(out n)) { } else if (item.TryGetValue(out int i)) n = i; else if (item.TryGetValue(out uint u)) n = u; else return null; return n < min || n > max ? null : n; }
    private static FileStream? Gate(string folder)
    {
        // Opening history.lock with FileShare.None serializes writers across processes. An
        // IOException is retried after 20 ms while i is below 4, so there are five attempts in
        // all, and the fifth failure propagates to the caller's catch.
        for (int i = 0; ; i++) { try { return new FileStream(Trust.Safe(folder, "history.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); } catch (IOException) when (i < 4) { Thread.Sleep(20); } }
    }
    /// <summary>
    /// The string must be at most max characters and match the pattern; the anchored patterns used
    /// below make this a whole-string check.
    /// </summary>
    private static string? Text(JsonNode? value, string pattern, int max = 128) => value is JsonValue v && v.TryGetValue(out string? s) && s != null && s.Length <= max && Regex.IsMatch(s, pattern) ? s : null;
    /// <summary>
    /// Normalizes any parsable timestamp to UTC round-trip form, so dates compare in time order as
    /// plain ordinal strings, which the pruning in Begin relies on.
    /// </summary>
    private static string? Date(JsonNode? value) => value is JsonValue v && v.TryGetValue(out string? s) && s.Length < 64 && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset d) ? d.ToUniversalTime().ToString("O") : null;
    /// <summary>
    /// Copies one observation sample key by key, dropping unknown keys; invalid values become null
    /// instead of failing the whole record.
    /// </summary>
    private static JsonObject Sample(JsonObject raw)
    {
        JsonObject result = new();
        foreach (string key in new[] { "pid", "working_set_bytes", "elapsed_ms" }) result[key] = Integer(raw[key]);
        result["state"] = Text(raw["state"], "^(alive|exited|unknown|exited_or_inaccessible)$");
        result["exit_code"] = Integer(raw["exit_code"], int.MinValue, uint.MaxValue);
        result["utc"] = Date(raw["utc"]);
        result["start_utc"] = Date(raw["start_utc"]);
        // cpu_total_ms is written only when it is a finite, non-negative number; otherwise the key
        // is absent rather than null.
        if (raw["cpu_total_ms"] is JsonValue cpu && cpu.TryGetValue(out double c) && double.IsFinite(c) && c >= 0) result["cpu_total_ms"] = c;
        if (raw is { } source && source["windows"] is JsonObject windows)
        {
            JsonArray items = new();
            // Only the first 16 entries are examined, and non-object entries among them are
            // skipped, so fewer than 16 windows may remain.
            foreach (JsonObject w in (windows["items"] as JsonArray ?? new()).Take(16).OfType<JsonObject>())
            {
                JsonObject item = new();
                foreach (string key in new[] { "visible", "minimized", "cloaked", "offscreen_hint", "rectangle_unknown" }) if (w[key] is JsonValue v && v.TryGetValue(out bool b)) item[key] = b;
                // Coordinates keep the full int range, negatives included.
                foreach (string key in new[] { "left", "top", "width", "height" }) item[key] = Integer(w[key], int.MinValue, int.MaxValue);
                items.Add(item);
            }
            JsonObject outWindows = new() { ["items"] = items };
            foreach (string key in new[] { "enum_completed", "truncated" }) if (windows[key] is JsonValue v && v.TryGetValue(out bool b)) outWindows[key] = b;
            result["windows"] = outWindows;
        }
        return result;
    }
    internal static JsonObject Sanitize(JsonObject raw)
    {
        // The schema, action, root_cause and gameplay_verified values are fixed whatever the input
        // says; every other known field is copied only if it passes its check, else stored as
        // null.
        JsonObject result = new()
        { ["schema"] = 1, ["action"] = "play", ["root_cause"] = "unknown", ["gameplay_verified"] = false };
        foreach (string key in new[] { "attempt_id", "report_id" })
        {
            // An id that fails the pattern becomes null; Update, Last, Observe and Spawned compare
            // this field with the expected id and reject the record on mismatch.
            string? id = Text(raw[key], "^[a-f0-9]{32}$", 32); result[key] = Id(id) ? id : null;
        }
        foreach (string key in new[] { "requested_utc", "updated_utc" }) result[key] = Date(raw[key]);
        foreach (string key in new[] { "launcher_version", "game_version" }) result[key] = Text(raw[key], "^[a-zA-Z0-9._-]+$");
        foreach (string key in new[] { "plan_sha256", "published_manifest_sha256", "expected_game_sha256" }) result[key] = Text(raw[key], "^[a-f0-9]{64}$", 64);
        result["code"] = Text(raw["code"], "^(OK|L[0-9]{3}|unknown)$", 16);
        result["status"] = Text(raw["status"], "^(requested|spawn_reported|prelaunch_failed|observing|completed|early_exit|identity_unconfirmed|observer_unavailable)$", 32);
        result["identity"] = Text(raw["identity"], "^(pid_image_and_creation_match|process_unavailable|image_mismatch|creation_mismatch|identity_unconfirmed)$", 48);
        // pid must be at least 1 and fit an int, because Observe reads it back as int?.
        long? pid = Integer(raw["pid"], 1, int.MaxValue);
        result["pid"] = pid.HasValue ? (int)pid.Value : null;
        result["creation_filetime"] = Integer(raw["creation_filetime"], 1);
        // The range runs from int.MinValue to uint.MaxValue, so an exit code stored either signed
        // or unsigned is kept.
        result["early_exit_code"] = Integer(raw["early_exit_code"], int.MinValue, uint.MaxValue);
        result["sequence"] = Integer(raw["sequence"], 1, int.MaxValue);
        JsonArray samples = new();
        // Only the last six samples are kept, and non-objects are filtered out after that cut.
        foreach (JsonObject sample in (raw["samples"] as JsonArray ?? new()).TakeLast(6).OfType<JsonObject>())
            samples.Add(Sample(sample));
        result["samples"] = samples;
        return result;
    }
    internal static bool Begin(string root, JsonObject context)
    {
        try
        {
            // A missing or non-string attempt_id throws here, and the catch returns false.
            string id = (string)context["attempt_id"]!;
            if (!Id(id)) return false;
            string folder = Folder(root); Directory.CreateDirectory(folder);
            using FileStream? gate = Gate(folder);
            Atomic(Record(root, id), Sanitize(context));
            // last.json is rewritten only after the record itself is on disk, so it points at an
            // existing file.
            Atomic(Trust.Safe(folder, "last.json"), new() { ["attempt_id"] = id });
            // Records are sorted newest first by requested_utc, the three newest are kept, and the
            // rest are deleted except the current attempt. Records with no valid date sort last
            // and so are deleted first. last.json is never a candidate because its name is not a
            // valid id, and unreadable files are left alone. For example, five readable records
            // lead to two deletions.
            foreach ((string path, _) in Directory.EnumerateFiles(folder, "*.json")
                .Where(p => Id(Path.GetFileNameWithoutExtension(p))).Select(p => (p, r: Read(p)))
                .Where(r => r.r != null).OrderByDescending(r => Date(r.r!["requested_utc"]), StringComparer.Ordinal).Skip(Retained).ToArray())
                if (Path.GetFileNameWithoutExtension(path) != id) File.Delete(Trust.Safe(folder, Path.GetFileName(path)));
            return true;
        }
        catch { return false; }
    }
    /// <summary>
    /// Applies change to the raw stored JSON, stamps updated_utc, and writes back only the
    /// sanitized result, so a change to an unknown key or an invalid value is not kept. Returns
    /// false if the record is missing, unreadable, names another attempt, or any step throws.
    /// </summary>
    internal static bool Update(string root, string id, Action<JsonObject> change)
    {
        try
        {
            using FileStream? gate = Gate(Folder(root));
            string path = Record(root, id);
            JsonObject? raw = Read(path);
            if (raw == null || (string)Sanitize(raw)["attempt_id"]! != id) return false;
            change(raw);
            raw["updated_utc"] = DateTimeOffset.UtcNow.ToString("O");
            Atomic(path, Sanitize(raw));
            return true;
        }
        catch { return false; }
    }
    internal static JsonObject Last(string root)
    {
        try
        {
            // last.json only supplies the id; the record must still exist and carry the same
            // attempt_id before it is returned.
            string? id = (string?)Read(Trust.Safe(Folder(root), "last.json"))?["attempt_id"];
            if (Id(id))
            {
                JsonObject? record = Read(Record(root, id!));
                if (record != null && (string)Sanitize(record)["attempt_id"]! == id) return Sanitize(record);
            }
        }
        catch { }
        // history_unavailable is produced only here; Sanitize would not accept it as a status.
        return new() { ["schema"] = 1, ["action"] = "play", ["status"] = "history_unavailable", ["root_cause"] = "unknown", ["gameplay_verified"] = false };
    }
    /// <summary>Parent returns after starting the hidden observer child.</summary>
    internal static void SpawnObserver(string root, string id)
    {
        try
        {
            if (!Id(id)) return;
            string? exe = Environment.ProcessPath; if (exe == null) return;
            // Starts a second instance of the current executable with the observer switch and the
            // id, hidden and with the root as working directory. The handle is disposed at once,
            // so the parent neither waits for nor tracks the child.
            ProcessStartInfo start = new(exe)
            {
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = root
            };
            start.ArgumentList.Add(ObserverSwitch); start.ArgumentList.Add(id);
            // The RunAsInvoker compatibility layer asks Windows to run the child at the caller's
            // privilege level without an elevation prompt.
            start.Environment["__COMPAT_LAYER"] = "RunAsInvoker";
            using Process? _ = Process.Start(start);
        }
        catch { Update(root, id, r => r["status"] = "observer_unavailable"); }
    }
    /// <summary>Hidden-child-only observation of the started game process.</summary>
    internal static async Task Observe(string root, string? client, string? id, string version)
    {
        try
        {
            if (!Id(id)) return;
            JsonObject? first = Read(Record(root, id!));
            if (first == null) return;
            JsonObject witness = Sanitize(first);
            // The child proceeds only for a record written by the same launcher version it is
            // running as.
            if ((string)witness["attempt_id"]! != id || (string)witness["launcher_version"]! != version) return;
            int? pid = (int?)witness["pid"]; long? creation = (long?)witness["creation_filetime"];
            // Without a stored pid and creation time there is nothing to pin, so the attempt ends
            // as early_exit if an exit code arrived, otherwise as identity_unconfirmed.
            if (pid is not { } p || creation is not { } c)
            { Update(root, id!, r => r["status"] = r["early_exit_code"] != null ? "early_exit" : "identity_unconfirmed"); return; }
            using StartupObservation.PinnedAttempt? target =
                StartupObservation.OpenAttempt(client, p, c, out string reason);
            // The reason from OpenAttempt is stored as identity, and Sanitize keeps it only if it
            // is one of the known identity values.
            if (target == null) { Update(root, id!, r => { r["identity"] = reason; r["status"] = r["early_exit_code"] != null ? "early_exit" : "identity_unconfirmed"; }); return; }
            // Samples are taken at 0, 0.5, 2, 5 and 8 seconds after observation starts, or at once
            // when the process has exited.
            Stopwatch clock = Stopwatch.StartNew(); int next = 0; int[] deadlines = [0, 500, 2000, 5000, 8000];
            while (next < deadlines.Length)
            {
                if (target.Exited || clock.ElapsedMilliseconds >= deadlines[next])
                {
                    JsonObject sample = target.Sample();
                    bool exited = (string)sample["state"]! == "exited"; sample["elapsed_ms"] = clock.ElapsedMilliseconds;
                    // If the record can no longer be updated, observation stops without a final
                    // status.
                    if (!Update(root, id!, r =>
                    {
                        r["identity"] = "pid_image_and_creation_match";
                        r["status"] = exited ? "early_exit" : "observing";
                        JsonArray samples = r["samples"] as JsonArray ?? [];
                        if (r["samples"] == null) r["samples"] = samples;
                        // A clone is added because a JsonNode can have only one parent.
                        samples.Add(sample.DeepClone());
                    })) return;
                    if (exited) return;
                    next++;
                }
                // Sleeps until the next deadline but never more than 250 ms, so an exit is noticed
                // quickly, and at least 1 ms. For example, at 600 ms with the 2000 ms deadline
                // next, it waits 250 ms.
                if (next < deadlines.Length) await Task.Delay(Math.Min(250, Math.Max(1, deadlines[next] - (int)clock.ElapsedMilliseconds))).ConfigureAwait(false);
            }
            // Reached only after all five samples were stored while the process was still running.
            Update(root, id!, r => r["status"] = "completed");
        }
        catch { Update(root, id!, r => r["status"] = "observer_unavailable"); }
    }
    /// <summary>
    /// Records the launcher's spawn report once it names this attempt and a pid. Returns true only
    /// when this call stored the pid for the first time and the write succeeded. A later report
    /// with a different pid or creation time leaves the identity fields untouched, and a matching
    /// repeat refreshes them but returns false.
    /// </summary>
    internal static bool Spawned(string root, string id, JsonNode? raw)
    {
        if (raw is not JsonObject report) return false;
        JsonObject witness = Sanitize(report);
        if ((string)witness["attempt_id"]! != id || witness["pid"] == null) return false;
        bool first = false;
        return Update(root, id, r =>
        {
            first = r["pid"] == null;
            if (!first && (!JsonNode.DeepEquals(r["pid"], witness["pid"]) || !JsonNode.DeepEquals(r["creation_filetime"], witness["creation_filetime"]))) return;
            foreach (string key in new[] { "pid", "creation_filetime", "early_exit_code", "identity" })
                r[key] = witness[key]?.DeepClone();
            if (first) r["status"] = "spawn_reported";
            // The complete exact exit-status report can arrive before the later-confirmed
            // spawn witness.  Exit status is a separate lifecycle fact, not permission to
            // pair it with the first proof for another/new PID.
            if (witness["early_exit_code"] != null) r["status"] = "early_exit";
        }) && first;
    }
    /// <summary>
    /// Copies the final report's id and code into the record, each still subject to Sanitize; if no
    /// pid was ever stored, the attempt is marked prelaunch_failed. The result of Update is
    /// discarded.
    /// </summary>
    internal static void Finish(string root, string id, JsonNode? report) =>
        Update(root, id, r =>
        {
            r["report_id"] = report?["report_id"]?.DeepClone();
            r["code"] = report?["code"]?.DeepClone();
            if (r["pid"] == null) r["status"] = "prelaunch_failed";
        });
    internal static string ShareLast(string root)
    {
        JsonObject last = Last(root);
        // Prefixes the sanitized last record with a fixed one-line header and indents the JSON for
        // sharing.
        return "ELREFEN RO 上次遊戲啟動紀錄（原因未知不代表崩潰；不含帳密、命令列或個人路徑）\n" +
            last.ToJsonString(new() { WriteIndented = true });
    }
}
