/*
 * Builds a one-off startup diagnostic for a recorded game launch attempt. Capture first checks the
 * sanitized attempt against the channel data, the launcher data and the game hash pin. It then
 * starts a bounded Application event log query in the background while it samples the live process
 * twice and classifies the later sample. Events allows one background query at a time through the
 * shared gate and pending task, and ReadEvents caps each scan by record count, match count, time
 * and cancellation. EventSummary reduces each event record to a small JSON summary, Unavailable
 * turns failures into reason codes, and Save and Share persist or format the result.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace ZENNEVIK.Launcher;

internal static class AdvancedStartup {
    /// <summary>
    /// Held while checking and replacing pendingEvents, so two callers cannot both see no running
    /// query and each start one.
    /// </summary>
    private static readonly object eventGate = new();
    /// <summary>
    /// The most recent background event query; while it has not completed, new requests are refused
    /// rather than queued.
    /// </summary>
    private static Task<JsonObject>? pendingEvents;
    /// <summary>
    /// Only JSON string values come back; numbers, booleans, objects and missing nodes give null,
    /// so comparing them with strings fails.
    /// </summary>
    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    /// <summary>
    /// Trims the text and strips one 0x prefix, then accepts 1 to digits hex characters and returns
    /// them lowercased with 0x; anything else gives null. Example: " 0XC0000005 " with digits 8
    /// becomes "0xc0000005", while nine digits are refused.
    /// </summary>
    internal static string? Hex(string? s, int digits = 16) {
        if (s is null)
            return null;
        s = s.Trim();
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            s = s[2..];
        return s.Length is > 0 and var n && n <= digits && s.All(Uri.IsHexDigit) ? "0x" + s.ToLowerInvariant() : null;
    }

    /// <summary>
    /// Keeps only a bare dll or exe file name of 1 to 96 letters, digits or _+.- that contains none
    /// of the listed words; otherwise null.
    /// </summary>
    internal static string? Module(string? s) {
        if (s is null or { Length: > 32768 })
            return null;
        // Backslashes become slashes so GetFileName strips Windows directories on any platform.
        s = Path.GetFileName(s.Replace('\\', '/'));
        return System.Text.RegularExpressions.Regex.IsMatch(s, @"\A[a-zA-Z0-9_+.-]{1,96}\.(dll|exe)\z", RegexOptions.IgnoreCase) && !System.Text.RegularExpressions.Regex.IsMatch(s, "password|token|secret|credential|authorization", RegexOptions.IgnoreCase) ? s : null;
    }

    /// <summary>
    /// Parses a non-negative long, as hex after 0x or else as plain decimal; NumberStyles.None
    /// allows no sign, space or separators, so "-1" and " 12" give null and "0x1a" gives 26.
    /// </summary>
    private static long? Number(string? s) => s is null ? null :
        s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? long.TryParse(s.AsSpan(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var x) && x >= 0 ? x : null
            : long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var y) && y >= 0 ? y : null;
    /// <summary>
    /// Returns true only if the pin is 64 lowercase hex characters equal to expected_game_sha256,
    /// attempt_id is a hyphenless GUID, and pid and creation_filetime are present.
    /// </summary>
    internal static bool Trusted(JsonObject attempt, JsonNode channel, string gamePin, JsonObject? trustedLauncher = null) {
        if (gamePin is null || !System.Text.RegularExpressions.Regex.IsMatch(gamePin, @"\A[a-f0-9]{64}\z") ||
            Str(attempt["expected_game_sha256"]) != gamePin || !Guid.TryParseExact(Str(attempt["attempt_id"]), "N", out _) ||
            attempt["pid"] is null || attempt["creation_filetime"] is null)
            return false;
        var version = Str(attempt["game_version"]);
        var launcher = Str(attempt["launcher_version"]);
        var plan = Str(attempt["plan_sha256"]);
        var layout = Str(trustedLauncher?["layout"]);
        // The launcher version and plan hash must equal those in trustedLauncher; with no
        // trustedLauncher these compare against null and the check fails.
        if (version is null || launcher is null || launcher != Str(trustedLauncher?["version"]) ||
            plan is null || !System.Text.RegularExpressions.Regex.IsMatch(plan, @"\A[a-f0-9]{64}\z") || plan != Str(trustedLauncher?["plan_sha256"]) ||
            layout is not ("game-subdir" or "flat"))
            return false;

        // The channel must list, under launchers or single_entry_launchers for the same layout, an
        // entry with this launcher version and a well-formed manifest hash.
        if (!new[] { channel?["launchers"]?[layout], channel?["single_entry_launchers"]?[layout] }.Any(r => r is not null && Str(r["version"]) == launcher && Str(r["manifest_sha256"]) is { } h && System.Text.RegularExpressions.Regex.IsMatch(h, @"\A[a-f0-9]{64}\z")))
            return false;
        // The release and every upgrade_path row are candidates, and the attempt's manifest hash
        // and game version must match one of them.
        var rows = new List<JsonNode?>{ channel?["release"] };
        if (channel?["upgrade_path"] is JsonArray path)
            rows.AddRange(path);
        return rows.Any(r => r is not null && Str(r["manifest_sha256"]) == Str(attempt["published_manifest_sha256"]) &&
            Str(r["version"]) == Str(attempt["game_version"]));
    }

    /// <summary>
    /// An exited sample is early_exit, and any state other than alive is not_collected.
    /// alive_no_visible needs window enumeration to have completed untruncated, so partial window
    /// data never yields a no-window verdict.
    /// </summary>
    internal static string Classification(JsonObject sample) {
        if (Str(sample["state"]) == "exited")
            return "early_exit";
        if (Str(sample["state"]) != "alive")
            return "not_collected";
        var w = sample["windows"] as JsonObject;
        if (w?["items"] is JsonArray items && items.OfType<JsonObject>().Any(item => (bool?)item["visible"] == true))
            return "window_visible";
        return (bool?)w?["enum_completed"] == true && (bool?)w?["truncated"] == false ? "alive_no_visible" : "not_collected";
    }

    /// <summary>
    /// Returns null unless the XML is an Application Error 1000 or Windows Error Reporting 1001
    /// event for the game executable within the window. Input over 65536 characters is refused, and
    /// DTDs and external resolution are off.
    /// </summary>
    internal static JsonObject? EventSummary(string xml, string client, int pid, long creation, DateTimeOffset from, DateTimeOffset until) {
        if (xml.Length > 65536)
            return null;
        using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 65536 });
        var e = XElement.Load(reader);
        XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";
        var system = e.Element(ns + "System");
        var provider = (string?)system?.Element(ns + "Provider")?.Attribute("Name");
        // The ID and SystemTime must both parse, and the time must lie within from and until
        // inclusive.
        if (!int.TryParse(system?.Element(ns + "EventID")?.Value, out var id) || !DateTimeOffset.TryParse((string?)system?.Element(ns + "TimeCreated")?.Attribute("SystemTime"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var time) || time < from || time > until)
            return null;
        var data = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        // Data values are keyed by Name, ignoring case; unnamed items are skipped, and a repeated
        // name drops the whole record as ambiguous.
        foreach (var d in e.Element(ns + "EventData")?.Elements(ns + "Data") ?? Array.Empty<XElement>()) {
            var name = (string?)d.Attribute("Name");
            if (name is not null && !data.TryAdd(name, d.Value))
                return null;
        }

        var application = id == 1000 && provider == "Application Error";
        var wer = id == 1001 && provider == "Windows Error Reporting";
        if (!application && !wer)
            return null;
        // The executable name comes from AppName for event 1000 and from P1 for event 1001.
        if (!string.Equals(application ? data.GetValueOrDefault("AppName") : data.GetValueOrDefault("P1"), "ELREFEN RO.exe", StringComparison.OrdinalIgnoreCase))
            return null;
        // Kept for 1001 events, which are matched by executable name and time only.
        var correlation = "game_and_time_only_not_attempt_confirmed";
        if (application) {
            // A missing or unparsable ProcessId gives null, which never equals pid, so event 1000
            // requires a matching process ID.
            if (Number(data.GetValueOrDefault("ProcessId")) != pid)
                return null;
            // AppPath and ProcessCreationTime are checked only when present, and if present they
            // must match the game path and the attempt's creation time.
            var appPath = data.GetValueOrDefault("AppPath");
            if (appPath is not null && !string.Equals(Path.GetFullPath(appPath), Path.GetFullPath(Path.Combine(client, "ELREFEN RO.exe")), StringComparison.OrdinalIgnoreCase))
                return null;
            var processTime = data.GetValueOrDefault("ProcessCreationTime");
            if (processTime is not null && Number(processTime) != creation)
                return null;
            correlation = data.GetValueOrDefault("ProcessCreationTime") is not null ? "pid_creation_game_and_time" : "pid_game_and_time_not_creation_confirmed";
        } else {
            var name = data.GetValueOrDefault("EventName");
            // Only these WER event names are kept.
            if (name is not ("APPCRASH" or "BEX" or "BEX64" or "AppHangB1" or "AppHangXProcB1"))
                return null;
        }

        // Fault details are read only for event 1000 and for WER APPCRASH, from ModuleName,
        // ExceptionCode and FaultingOffset or from P4, P7 and P8. Other signatures keep the event
        // without details.
        var structured = application || data.GetValueOrDefault("EventName") == "APPCRASH";
        return new JsonObject {
            ["event_id"] = id,
            ["provider"] = application ? "Application Error" : "Windows Error Reporting",
            ["utc"] = time.ToUniversalTime().ToString("O"),
            ["correlation"] = correlation,
            ["details_status"] = structured ? "structured_fields" : "not_collected_unsupported_signature",
            ["fault_module"] = structured ? Module(application ? data.GetValueOrDefault("ModuleName") : data.GetValueOrDefault("P4")) : null,
            ["exception_code"] = structured ? Hex(application ? data.GetValueOrDefault("ExceptionCode") : data.GetValueOrDefault("P7"), 8) : null,
            ["fault_offset"] = structured ? Hex(application ? data.GetValueOrDefault("FaultingOffset") : data.GetValueOrDefault("P8")) : null
        };
    }

    /// <summary>
    /// HRESULTs of the form 0x8007xxxx yield their low 16 bits as a Win32 code. Example: 0x80070005
    /// gives 5, which maps to access_denied. Exception types are tested before codes in each tier,
    /// and anything unmatched becomes event_log_unavailable.
    /// </summary>
    internal static JsonObject Unavailable(Exception error, string phase = "event_query") {
        var raw = error.HResult;
        var win32 = (raw & unchecked((int)0xffff0000)) == unchecked((int)0x80070000) ? raw & 0xffff : (int?)null;
        var reason = error is UnauthorizedAccessException or System.Security.SecurityException || win32 == 5 ? "access_denied" :
            error is PlatformNotSupportedException || win32 is 50 or 120 ? "unsupported" :
            error is TimeoutException || win32 is 258 or 1460 ? "timeout" :
            error is OperationCanceledException || win32 is 995 or 1223 ? "cancelled" :
            win32 == 15001 ? "event_query_invalid" :
            win32 == 15007 ? "event_channel_unavailable" :
            win32 == 15008 ? "event_xml_invalid" :
            win32 is >= 15011 and <= 15012 ? "event_result_stale" : "event_log_unavailable";
        // The more specific event log exceptions are tested before their base EventLogException so
        // the most specific name is reported.
        var type = error is EventLogNotFoundException ? "EventLogNotFoundException" :
            error is EventLogReadingException ? "EventLogReadingException" :
            error is EventLogInvalidDataException ? "EventLogInvalidDataException" :
            error is EventLogProviderDisabledException ? "EventLogProviderDisabledException" :
            error is EventLogException ? "EventLogException" :
            error is UnauthorizedAccessException ? "UnauthorizedAccessException" :
            error is System.Security.SecurityException ? "SecurityException" :
            error is PlatformNotSupportedException ? "PlatformNotSupportedException" :
            error is TimeoutException ? "TimeoutException" :
            error is OperationCanceledException ? "OperationCanceledException" :
            error is ArgumentException ? "ArgumentException" : "unknown";
        // Phase is limited to the known step names, and any other value is reported as
        // event_query.
        return new() {
            ["status"] = "not_collected",
            ["reason"] = reason,
            ["items"] = new JsonArray(),
            ["winerror"] = win32,
            ["hresult"] = "0x" + ((uint)raw).ToString("x8", CultureInfo.InvariantCulture),
            ["error_kind"] = type,
            ["phase"] = phase is "query_open" or "event_read" or "event_xml" or "event_decode" or "event_task_wait" ? phase : "event_query"
        };
    }

    /// <summary>
    /// Scans the Application log newest first for matching events from 5 seconds before process
    /// creation to 15 minutes after, clipped to now.
    /// </summary>
    private static JsonObject ReadEvents(string client, int pid, long creation, CancellationToken stop) {

        var phase = "query_open";
        try {
            // creation is a UTC FILETIME; starts more than 5 seconds in the future or more than 7
            // days old are not queried.
            var start = new DateTimeOffset(DateTime.FromFileTimeUtc(creation));
            var now = DateTimeOffset.UtcNow;
            if (start > now.AddSeconds(5) || now - start > TimeSpan.FromDays(7))
                return new() { ["status"] = "not_collected", ["reason"] = "attempt_outside_seven_day_limit", ["items"] = new JsonArray() };
            // Example: a process created 10:00:00 UTC and queried at 10:03:00 gives a window of
            // 09:59:55 to 10:03:00.
            var from = start.AddSeconds(-5); var until = start.AddMinutes(15); if (until > now) until = now;
            const string format = "yyyy-MM-ddTHH:mm:ss.fffffffZ";
            // The XPath pre-filters provider, ID, time and executable name in the log service, and
            // EventSummary still rechecks every record.
            var xpath = $"*[System[((Provider[@Name='Application Error'] and EventID=1000) or (Provider[@Name='Windows Error Reporting'] and EventID=1001)) and TimeCreated[@SystemTime>='{from.UtcDateTime.ToString(format, CultureInfo.InvariantCulture)}' and @SystemTime<='{until.UtcDateTime.ToString(format, CultureInfo.InvariantCulture)}']] and EventData[(Data[@Name='AppName']='ELREFEN RO.exe') or (Data[@Name='P1']='ELREFEN RO.exe')]]";
            using var events = new EventLogReader(new EventLogQuery("Application", PathType.LogName, xpath) { ReverseDirection = true });
            events.BatchSize = 1;
            // Cancelling the token aborts a pending read, and any error from CancelReading is
            // ignored.
            using var registration = stop.Register(() => { try { events.CancelReading(); } catch { } });
            var found = new JsonArray();
            var checkedCount = 0;
            var timer = Stopwatch.StartNew();
            // Stops after 24 records, 3 matches, 2 seconds, cancellation, or when no record comes
            // back within 100 ms.
            while (checkedCount < 24 && found.Count < 3 && timer.ElapsedMilliseconds < 2000 && !stop.IsCancellationRequested) {
                phase = "event_read";
                using var record = events.ReadEvent(TimeSpan.FromMilliseconds(100));
                if (record is null)
                    break;
                checkedCount++;
                // phase follows each step so a failure is reported with the stage it happened in;
                // malformed XML skips only that record.
                try {
                    phase = "event_xml";
                    var xml = record.ToXml();
                    phase = "event_decode";
                    if (EventSummary(xml, client, pid, creation, from, until) is { } item)
                        found.Add(item);
                } catch (XmlException) {
                }
            }

            // Cancellation reports not_collected even if matches were found, and truncated is set
            // whenever any cap was reached, even on the last record.
            return new() {
                ["status"] = stop.IsCancellationRequested ? "not_collected" : found.Count > 0 ? "collected" : "no_matching_events",
                ["items"] = found,
                ["records_checked"] = checkedCount,
                ["truncated"] = checkedCount == 24 || found.Count == 3 || timer.ElapsedMilliseconds >= 2000,
                ["scope"] = "same_game_start_minus5s_to_plus15m; WER may be time-only correlation; no matching event does not exclude crash"
            };
        } catch (Exception error) when (error is EventLogException or UnauthorizedAccessException or System.Security.SecurityException or PlatformNotSupportedException or ArgumentException or OperationCanceledException) {
            return Unavailable(error, phase);
        }
    }

    /// <summary>
    /// Runs ReadEvents on the thread pool with its own 3-second token source, which the task
    /// disposes when it finishes. If the wait also reaches 3 seconds, a timeout record with phase
    /// event_task_wait is returned, and the task keeps blocking new queries until it completes.
    /// </summary>
    private static async Task<JsonObject> Events(string client, int pid, long creation) {
        Task<JsonObject> task;
        lock (eventGate) {
            if (pendingEvents is { IsCompleted: false })
                return new() { ["status"] = "not_collected", ["reason"] = "previous_event_query_pending", ["items"] = new JsonArray() };
            var stop = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            task = pendingEvents = Task.Run(() => {
                try { return ReadEvents(client, pid, creation, stop.Token); } finally { stop.Dispose(); }
            });
        }

        try { return await task.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false); }
        catch (Exception error) { return Unavailable(error, "event_task_wait"); }
    }

    /// <summary>
    /// Capture accepts a method of this shape in place of StartupObservation.OpenExactAttempt.
    /// </summary>
    internal delegate StartupObservation.PinnedAttempt OpenTarget(string client, int pid, long creation, out string status, out int? error);

    /// <summary>
    /// The result starts as not_collected with an unknown root cause. If Trusted fails, only
    /// attempt_id is added and the event query is never started.
    /// </summary>
    internal static async Task<JsonObject> Capture(string client, JsonObject original, JsonNode trustedChannel, string gamePin, OpenTarget? openTarget = null, Func<Task<JsonObject>>? eventReader = null, JsonObject? trustedLauncher = null) {
        var attempt = PlayHistory.Sanitize(original);
        var result = new JsonObject {
            ["schema"] = 1, ["kind"] = "manual_startup171", ["diagnostic_id"] = Guid.NewGuid().ToString("N"), ["utc"] = DateTimeOffset.UtcNow.ToString("O"),
            ["root_cause"] = "unknown", ["gameplay_verified"] = false, ["status"] = "not_collected",
            ["stack"] = "not_collected; no debugger attached",
            ["thread_wait_meaning"] = "OS scheduling snapshot only; not a stack or deadlock diagnosis"
        };
        if (!Trusted(attempt, trustedChannel, gamePin, trustedLauncher)) {
            result["reason"] = "attempt_not_bound_to_verified_release"; result["attempt_id"] = attempt["attempt_id"]?.DeepClone(); return result;
        }

        result["last_attempt"] = attempt;
        var pid = (int)attempt["pid"]!; var creation = (long)attempt["creation_filetime"]!;
        // The event query starts before the process is opened so it runs alongside sampling, and
        // every later return path awaits it.
        var eventTask = eventReader is not null ? eventReader() : Events(client, pid, creation);
        try {
            // The open status and error are recorded even when no target is returned.
            using var target = (openTarget ?? StartupObservation.OpenExactAttempt)(client, pid, creation, out var openStatus, out var openError);
            result["status"] = openStatus; result["winerror"] = openError;
            if (target is not null) {
                var exe = Trust.Safe(client, "ELREFEN RO.exe");
                // Files over 64 MiB are not hashed; the InvalidDataException thrown here is
                // reported as process_query_unavailable below.
                if (new FileInfo(exe).Length > 64 * 1048576L) throw new InvalidDataException();
                using (var stream = File.OpenRead(exe))
                    if (Convert.ToHexStringLower(SHA256.HashData(stream)) != gamePin) {
                        result["status"] = "identity_mismatch"; result["reason"] = "game_file_hash_changed"; result["events"] = await eventTask; return result;
                    }
                // Takes two samples about 500 ms apart, skipping the delay if the process had
                // already exited.
                var samples = new JsonArray(); var first = target.Sample(); samples.Add(first);
                if (!target.Exited)
                    await Task.Delay(500).ConfigureAwait(false);
                var second = target.Sample(); samples.Add(second);
                // The samples are wrapped in an object so PlayHistory.Sanitize can process them,
                // and then unwrapped.
                result["samples"] = PlayHistory.Sanitize(new JsonObject { ["samples"] = samples })["samples"]!.DeepClone();
                // The CPU delta is clamped at zero; example: 1200 ms then 1350 ms gives 150.
                if (first["cpu_total_ms"] is JsonValue a && a.TryGetValue<double>(out var firstMs) && second["cpu_total_ms"] is JsonValue b && b.TryGetValue<double>(out var secondMs)) result["cpu_delta_ms"] = Math.Max(0, secondMs - firstMs);
                result["status"] = Classification(second); result["threads"] = target.Threads();
            }
        } catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception) {
            result["status"] = "not_collected"; result["reason"] = error is UnauthorizedAccessException ? "access_denied" : "process_query_unavailable";
        }

        result["events"] = await eventTask.ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Writes latest.json under root through a temporary file and an overwriting move. A result
    /// over 65536 UTF-8 bytes is not saved, every failure is ignored, and a leftover temp file is
    /// deleted.
    /// </summary>
    internal static void Save(string root, JsonObject result) {
        try {
            var path = Trust.Safe(root, ".zennevik-launcher/diagnostics/advanced171/latest.json");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var text = result.ToJsonString();
            if (Encoding.UTF8.GetByteCount(text) > 65536)
                return;
            var temp = path + "." + Guid.NewGuid().ToString("N");
            try { File.WriteAllText(temp, text); File.Move(temp, path, true); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        } catch { }
    }

    /// <summary>
    /// Prefixes a fixed header line to the result as indented JSON.
    /// </summary>
    internal static string Share(JsonObject result) => "ELREFEN RO 進階啟動診斷（未知不代表崩潰；等待狀態不是執行位置；沒有自動上傳）\n" + result.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
}
