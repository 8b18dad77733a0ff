/*
 * Turns launcher failures into small JSON diagnostic reports and stores them on disk. A worker
 * process's failure arrives as WorkerFailure, whose constructor reduces the worker's kind, OS
 * error and stderr network lines to allow-listed fields. Code maps any exception to a short code.
 * Create combines that code with config, channel and result values into one report. AddInstalled
 * and Save then enrich and persist the report, and Share renders it as text. Each value copied
 * from input must pass an allow-list, an integer range, a version pattern or a lowercase-hash
 * check; otherwise it becomes null or "unknown".
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZENNEVIK.Launcher;

internal static class Diagnostics
{
    /// <summary>
    /// All properties are computed once, from the constructor arguments. stderr is used twice: its
    /// first 8,192 characters are kept as local detail, and its last 8,192 are scanned for network
    /// lines.
    /// </summary>
    internal sealed class WorkerFailure(string message, string kind, int exitCode, string stderr = "", JsonNode? channel = null, JsonNode? manifest = null, JsonNode? osError = null) : IOException(message)
    {
        /// <summary>
        /// Only the raw kind is filtered here. OperatingSystem receives the unfiltered kind, so
        /// "BlockingIOError" yields Kind "unknown" but can still produce OS detail.
        /// </summary>
        internal string Kind { get; } = kind is "PermissionError" or "FileNotFoundError" or "TimeoutError" or "RuntimeError" or "URLError" or "HTTPError" or "ValueError" or "OSError" ? kind : "unknown";
        internal int ExitCode { get; } = exitCode;
        internal JsonObject? OperatingSystem { get; } = ParseOS(osError, kind);
        internal string LocalDetail { get; } = stderr.Length > 8_192 ? stderr[..8_192] : stderr;
        /// <summary>
        /// Network detail is parsed only for the three network-like kinds and is null for every
        /// other kind.
        /// </summary>
        internal JsonObject? Network { get; } = kind is "URLError" or "HTTPError" or "TimeoutError" ? ParseNetwork(stderr, channel, manifest) : null;
    }

    /// <summary>
    /// Returns null unless raw is a JSON object and kind names an OS-error type. errno and winerror
    /// survive only as integers within Int32 range, and launch_step survives only with one of two
    /// values.
    /// </summary>
    internal static JsonObject? ParseOS(JsonNode? raw, string kind)
    {
        if (raw is not JsonObject || kind is not ("OSError" or "PermissionError" or "BlockingIOError" or "ConnectionError" or "BrokenPipeError" or "FileExistsError" or "FileNotFoundError" or "ChildProcessError" or "IsADirectoryError" or "TimeoutError" or "ConnectionAbortedError" or "ConnectionRefusedError" or "ConnectionResetError" or "InterruptedError" or "NotADirectoryError" or "ProcessLookupError")) return null;
        string? step = Field(raw, "launch_step")?.ToString();
        return new JsonObject { ["errno"] = Bounded("errno", raw), ["winerror"] = Bounded("winerror", raw), ["launch_step"] = step is "launch_prepare" or "process_start" ? step : null };
    }

    /// <summary>
    /// First builds the set of request paths that a report may name, then takes the detail from
    /// tagged stderr lines, discarding any path outside that set.
    /// </summary>
    internal static JsonObject? ParseNetwork(string stderr, JsonNode? channel, JsonNode? manifest)
    {
        HashSet<string> expected = new(StringComparer.Ordinal);
        // Expected names are the keys of "requires" plus every string "path" in "files". File
        // entries without a string path add nothing.
        if (Field(manifest, "requires") is JsonObject requires) foreach (var item in requires) expected.Add(item.Key);
        if (Field(manifest, "files") is JsonArray files) foreach (JsonNode? item in files) if (Field(item, "path") is JsonValue value && value.TryGetValue(out string? path)) expected.Add(path);
        HashSet<string> paths = new(StringComparer.Ordinal);
        // The release node is always a candidate, even when it is null. A null candidate fails
        // Uri.TryCreate and adds no paths.
        List<JsonNode?> candidates = [Field(channel, "release")];
        if (Field(channel, "upgrade_path") is JsonArray upgrades) candidates.AddRange(upgrades);
        foreach (JsonNode? candidate in candidates)
            if (Uri.TryCreate(Field(candidate, "base_url")?.ToString(), UriKind.Absolute, out Uri? url) && url.Scheme == Uri.UriSchemeHttps && url.Host == "patch.game.example" && url.Port == 443 && url.UserInfo == "" && url.Query == "" && url.Fragment == "") {
                string prefix = (Uri.UnescapeDataString(url.AbsolutePath).Trim('/') + "/").TrimStart('/');
                _ = paths.Add(prefix + "manifest.json");
                foreach (string path in expected) _ = paths.Add(prefix + "payload/" + path);
            }
        JsonObject? detail = null;
        // Scanning only the last 8,192 characters keeps the trailing tagged lines of long output.
        // A line cut at the start of this window usually fails the prefix test or JSON parsing and
        // is skipped.
        string tail = stderr.Length > 8_192 ? stderr[^8_192..] : stderr;
        foreach (string line in tail.Split('\n')) {
            // Lines over 2,048 characters are ignored. A trailing carriage return left by
            // splitting on '\n' is whitespace to the JSON parser.
            if (!line.StartsWith("ZENNEVIK_NETWORK_V1 ", StringComparison.Ordinal) || line.Length > 2_048) continue;
            try {
                // Malformed JSON throws, and the empty catch skips that line without losing detail
                // gathered from earlier lines.
                if (JsonNode.Parse(line["ZENNEVIK_NETWORK_V1 ".Length..]) is not JsonObject raw) continue;
                string? reason = Field(raw, "reason_type")?.ToString();
                if (reason is not ("gaierror" or "SSLError" or "SSLCertVerificationError" or "SSLEOFError" or "TimeoutError" or "OSError" or "ConnectionRefusedError" or "ConnectionAbortedError" or "ConnectionResetError" or "HTTPError" or "other")) continue;
                string? path = Field(raw, "request_path")?.ToString();
                string? ssl = Field(raw, "ssl_reason")?.ToString();
                long? status = Bounded("http_status", raw);
        // Each accepted line replaces detail, so the last valid tagged line in the window wins.
        // request_path is kept only when it is at most 512 characters and matches a path built
        // above.
        detail = new JsonObject { ["reason_type"] = reason, ["errno"] = Bounded("errno", raw), ["winerror"] = Bounded("winerror", raw), ["http_status"] = status is >= 100 and <= 599 ? status : null, ["ssl_verify_code"] = Bounded("ssl_verify_code", raw), ["request_path"] = path is not null && path.Length <= 512 && paths.Contains(path) ? path : null, ["ssl_reason"] = ssl is "CERTIFICATE_VERIFY_FAILED" or "WRONG_VERSION_NUMBER" or "UNSUPPORTED_PROTOCOL" or "NO_CIPHERS_AVAILABLE" or "TLSV1_ALERT_PROTOCOL_VERSION" or "UNEXPECTED_EOF_WHILE_READING" or "TLSV1_ALERT_INTERNAL_ERROR" or "TLSV1_ALERT_UNKNOWN_CA" or "SSLV3_ALERT_HANDSHAKE_FAILURE" ? ssl : null };
            } catch (Exception) {}
        }
        // Null when no line passed the prefix, length, JSON and reason_type checks.
        return detail;
    }

    /// <summary>
    /// Rules are tried in order, and the first match wins. For example, a PermissionError worker
    /// failure whose message mentions "update lock" returns L102, not L104.
    /// </summary>
    internal static string Code(Exception error)
    {
        string message = error.Message;
        string? kind = (error as WorkerFailure)?.Kind;
        // Without a Win32Exception, the low 16 bits of HResult stand in for the native error. An
        // HResult of 0x80070020 gives 32, which leads to L102.
        int native = error is System.ComponentModel.Win32Exception win ? win.NativeErrorCode : error.HResult & 0xffff;
        if (message.StartsWith("Close all matching game", StringComparison.Ordinal)) return "L101";
        if (message == "BUSY" || message.Contains("update lock", StringComparison.OrdinalIgnoreCase) || message.Contains("used by another", StringComparison.OrdinalIgnoreCase) || native is 32 or 33 || message.Contains("[WinError 32]", StringComparison.OrdinalIgnoreCase) || message.Contains("[WinError 33]", StringComparison.OrdinalIgnoreCase)) return "L102";
        // Native 39 and 112 are the Win32 disk-full errors.
        if (message.StartsWith("Insufficient space", StringComparison.Ordinal) || native is 39 or 112 || message.Contains("[WinError 112]", StringComparison.OrdinalIgnoreCase)) return "L103";
        if (error is UnauthorizedAccessException || kind == "PermissionError" || native == 5) return "L104";
        if (message.Contains("REPAIR_SOURCE_MISSING", StringComparison.OrdinalIgnoreCase)) return "L201";
        if (message.Contains("Unapproved062 profile/version", StringComparison.OrdinalIgnoreCase)) return "L205";
        if (message.Contains("LAUNCHER_IDENTITY", StringComparison.OrdinalIgnoreCase)) return "L206";
        if (message.Contains("UPGRADE_PATH", StringComparison.OrdinalIgnoreCase)) return "L202";
        if (message.Contains("compatibility", StringComparison.OrdinalIgnoreCase)) return "L203";
        if (message.Contains("downgrade", StringComparison.OrdinalIgnoreCase) || message.Contains("CHANNEL_MIGRATION", StringComparison.OrdinalIgnoreCase)) return "L204";
        if (message.Contains("SIGNATURE", StringComparison.OrdinalIgnoreCase) || message.Contains("Base-64", StringComparison.OrdinalIgnoreCase)) return "L301";
        if (message.Contains("checksum", StringComparison.OrdinalIgnoreCase) || message.Contains("size mismatch", StringComparison.OrdinalIgnoreCase)) return "L302";
        if (message.Contains("BOOTSTRAP", StringComparison.OrdinalIgnoreCase) || message.Contains("UPGRADE_GATE", StringComparison.OrdinalIgnoreCase)) return "L303";
        if (error is FileNotFoundException or DirectoryNotFoundException || kind == "FileNotFoundError") return "L304";
        if (message.Contains("MAINTENANCE", StringComparison.OrdinalIgnoreCase)) return "L401";
        // This check runs before the HttpRequestException check, so download failures and mid-body
        // HTTP I/O errors get L503 rather than L501.
        if (error is Trust.DownloadFailure or HttpIOException) return "L503";
        if (error is HttpRequestException || kind is "URLError" or "HTTPError") return "L501";
        // OperationCanceledException also covers its subclasses, such as TaskCanceledException
        // from HTTP timeouts.
        if (error is OperationCanceledException || kind == "TimeoutError" || message.Contains("timed out", StringComparison.OrdinalIgnoreCase)) return "L502";
        // Running after the timeout test means a timed-out "urlopen" message gets L502, and only
        // other "urlopen" messages fall back to L501.
        if (message.Contains("urlopen", StringComparison.OrdinalIgnoreCase)) return "L501";
        return "L900";
    }

    internal static JsonObject Create(string action, string phase, JsonNode? config = null, JsonNode? channel = null, Exception? error = null, JsonNode? result = null)
    {
        Trust.DownloadFailure? download = error as Trust.DownloadFailure;
        JsonObject? network = (error as WorkerFailure)?.Network;
        JsonObject? osDetail = (error as WorkerFailure)?.OperatingSystem;
        // Every call gets a fresh report_id and UTC timestamp. Nodes taken from network or OS
        // detail are deep-cloned because a JsonNode can have only one parent. http_status prefers
        // the download's status, then an HttpRequestException status code, then the parsed network
        // status.
        JsonObject report = new()
        {
            ["schema"] = 1,
            ["report_id"] = Guid.NewGuid().ToString("N"),
            ["utc"] = DateTimeOffset.UtcNow.ToString("O"),
            ["code"] = error is null ? "OK" : Code(error),
            ["action"] = action is "update" or "repair" or "play" or "startup" or "recover" ? action : "unknown",
            ["phase"] = phase is "preflight" or "bootstrap" or "launcher_update" or "signature" or "manifest" or "channel" or "game_update" or "permission" or "registration" or "complete" or "launch" or "game_runtime" ? phase : "unknown",
            ["launcher_version"] = Version(Field(config, "version")),
            ["plan_sha256"] = Hash(Field(config, "plan_sha256")),
            ["sequence"] = Number(Field(channel, "sequence")),
            ["game_version"] = Version(Field(Field(channel, "release"), "version")),
            ["manifest_sha256"] = Hash(Field(Field(channel, "release"), "manifest_sha256")),
            ["exception_type"] = error?.GetType().Name,
            ["hresult"] = error?.HResult.ToString("X8"),
            ["worker_kind"] = (error as WorkerFailure)?.Kind,
            ["worker_exit"] = (error as WorkerFailure)?.ExitCode,
            ["worker_errno"] = Number(Field(osDetail, "errno")),
            ["worker_winerror"] = Number(Field(osDetail, "winerror")),
            ["launch_step"] = Field(osDetail, "launch_step")?.DeepClone(),
            ["http_status"] = download?.HttpStatus is { } code ? code : (error as HttpRequestException)?.StatusCode is { } status ? (long)status : Number(Field(network, "http_status")),
            ["download_attempts"] = download?.Attempts,
            ["download_received_bytes"] = download?.ReceivedBytes,
            ["inner_errors"] = InnerErrors(error),
            ["network_reason_type"] = Field(network, "reason_type")?.DeepClone(),
            ["network_errno"] = Number(Field(network, "errno")),
            ["network_winerror"] = Number(Field(network, "winerror")),
            ["ssl_reason"] = Field(network, "ssl_reason")?.DeepClone(),
            ["ssl_verify_code"] = Number(Field(network, "ssl_verify_code")),
            ["request_path"] = download?.RequestPath is { } path ? JsonValue.Create(path) : Field(network, "request_path")?.DeepClone(),
            ["fast_path"] = Flag(Field(result, "fast_path")),
            ["session_ready_reused"] = Flag(Field(result, "session_ready_reused")),
            ["downloaded_files"] = Number(Field(result, "downloaded_files")),
            ["game_hashed_bytes"] = Number(Field(result, "game_hashed_bytes"))
        };
        return report;
    }

    /// <summary>
    /// Walks the inner-exception chain and records at most four entries, excluding the outer error
    /// itself. Returns null only when error is null, and an empty array when there is no inner
    /// exception.
    /// </summary>
    private static JsonArray? InnerErrors(Exception? error)
    {
        if (error is null) return null;
        JsonArray result = [];
        for (Exception? cursor = error.InnerException; cursor is not null && result.Count < 4; cursor = cursor.InnerException)
        {
            Type type = cursor.GetType();
            // Type names outside System namespaces are reported as "other".
            string typeName = type.Namespace is { } ns && (ns == "System" || ns.StartsWith("System.", StringComparison.Ordinal)) ? type.Name : "other";
            HttpRequestError? requestError = cursor is HttpIOException io ? io.HttpRequestError : (cursor as HttpRequestException)?.HttpRequestError;
            // http_error is filled only for defined HttpRequestError values.
            result.Add(new JsonObject { ["type"] = typeName, ["hresult"] = cursor.HResult.ToString("X8"), ["http_error"] = requestError is { } value && Enum.IsDefined(value) ? value.ToString() : null });
        }
        return result;
    }

    /// <summary>
    /// Returns null when node is not an object or when the key is absent.
    /// </summary>
    private static JsonNode? Field(JsonNode? node, string key) => (node as JsonObject)?[key];
    /// <summary>
    /// The pattern accepts 1 to 96 letters, digits, dots, underscores or hyphens; \z rejects a
    /// trailing newline.
    /// </summary>
    private static string? Version(JsonNode? value) { string? text = value?.ToString(); return text is not null && Regex.IsMatch(text, @"\A[A-Za-z0-9._-]{1,96}\z") ? text : null; }
    /// <summary>
    /// The hash must be exactly 64 lowercase hex characters, so an uppercase digest becomes null.
    /// </summary>
    private static string? Hash(JsonNode? value) { string? text = value?.ToString(); return text?.Length == 64 && text.All(char.IsAsciiHexDigitLower) ? text : null; }
    private static long? Number(JsonNode? node) => node is JsonValue value && value.TryGetValue(out long number) ? number : null;
    /// <summary>
    /// Values outside Int32 range become null, as do non-numeric values.
    /// </summary>
    private static long? Bounded(string key, JsonNode? raw) => Number(Field(raw, key)) is { } value && value is >= int.MinValue and <= int.MaxValue ? value : null;
    private static bool? Flag(JsonNode? node) => node is JsonValue value && value.TryGetValue(out bool flag) ? flag : null;

    /// <summary>
    /// Output is a fixed header line, then the Engine.Explain text when an error is given, then the
    /// indented JSON.
    /// </summary>
    internal static string Share(JsonNode report, Exception? error = null) => "ELREFEN RO 啟動器診斷（已排除帳號、路徑及原始日誌）\n" + (error is null ? "" : Engine.Explain(error) + "\n") + report.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

    /// <summary>
    /// Each file is handled independently, so a missing, oversized or malformed file leaves its
    /// fields unset without affecting the other file.
    /// </summary>
    internal static void AddInstalled(JsonObject report, string client)
    {
        foreach (string name in new[] { "current.json", "player-channel.json" })
        {
            try
            {
                string path = Trust.Safe(client, ".zennevik-update/" + name);
                // Files over 64 KiB are skipped before they are read.
                if (!File.Exists(path) || new FileInfo(path).Length > 65_536) continue;
                JsonNode? value = JsonNode.Parse(File.ReadAllBytes(path));
                // A non-object root makes the indexer throw, and the catch skips that file. The
                // sequence must be a non-negative Int32.
                if (name == "current.json") { report["installed_game_version"] = Version(value?["version"]); report["installed_manifest_sha256"] = Hash(value?["manifest_sha256"]); }
                else if (value?["sequence"] is JsonValue sequence && sequence.TryGetValue(out int number) && number >= 0) report["last_known_sequence"] = number;
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Tries the launcher folder first and the local application-data folder second. The break
    /// after the first full success means the fallback is written only when the launcher folder
    /// fails.
    /// </summary>
    internal static void Save(string launcher, JsonNode report, Exception? error = null)
    {
        string[] roots = [launcher, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELREFEN RO")];
        foreach (string root in roots)
        {
            try
            {
                string directory = Trust.Safe(root, ".zennevik-launcher/diagnostics");
                Directory.CreateDirectory(directory);
                Write(directory, "latest.json", report.ToJsonString(null));
                if (error is not null)
                {
                    Write(directory, "last-error.json", report.ToJsonString(null));
                    // For errors other than WorkerFailure, LocalDetail is null, and the
                    // concatenation adds nothing after the newline.
                    string local = error + "\n" + (error as WorkerFailure)?.LocalDetail;
                    // The launcher path is replaced before the user-profile path, so a launcher
                    // inside the profile collapses to a single "<local>".
                    foreach (string privatePath in new[] { launcher, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) })
                        if (!string.IsNullOrEmpty(privatePath)) local = local.Replace(privatePath, "<local>", StringComparison.OrdinalIgnoreCase);
                    local = Regex.Replace(local, @"https?://[^\s<>""']+", "<redacted-url>", RegexOptions.IgnoreCase);
                    // For example, "token: abc123" becomes "token=<redacted>", while the key keeps
                    // its original casing.
                    local = Regex.Replace(local, @"(?i)(password|token|secret|authorization)\s*[:=]\s*[^\s,;]+", "$1=<redacted>");
                    // The 16,384-character cap is applied after redaction.
                    if (local.Length > 16_384) local = local[..16_384];
                    // The report_id on the first line links this local text to the JSON report,
                    // and a fixed notice line follows it.
                    Write(directory, "last-error.local.txt", report["report_id"] + "\n僅供本機排查，請勿直接分享此檔案。\n" + local);
                }
                break;
            }
            catch (Exception) { }
        }
    }

    private static void Write(string directory, string name, string text)
    {
        // The text goes to a uniquely named temporary file and then replaces the target in one
        // move. The target is never left partly rewritten in place, and the finally block removes
        // the temporary file if the write or move fails.
        string path = Trust.Safe(directory, name), temp = path + "." + Guid.NewGuid().ToString("N");
        try { File.WriteAllText(temp, text); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
