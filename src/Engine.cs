/*
 * Runs the launcher's actions, such as update, repair, rollback and play, and records diagnostics
 * about them. Run checks write permission and the bundled bootstrap, then fetches the release
 * channel and checks its signature. It refuses downgrades against the bundled plan and the last
 * pinned channel, checks the game manifest by hash, and hands the file work to an isolated Python
 * worker that exchanges JSON lines over standard streams. Busy, DeepBusy and the collecting flags
 * keep runs, the settings tool and the diagnostic collectors from overlapping. CanPlay and the
 * cached verified bootstrap let a following play skip re-hashing the bootstrap. Explain turns the
 * resulting exceptions into user-facing guidance.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZENNEVIK.Launcher;

/// <summary>
/// One instance holds state across runs: the busy flags, the cached bootstrap verification, the
/// last diagnostic and the trusted identity baseline that the report collectors use.
/// </summary>
public sealed class Engine : IDisposable
{
    internal const string RecoveryPage = "https://game-portal.example/download/";
    public readonly string Client;
    public readonly string LauncherRoot;
    public readonly JsonNode Config;
    /// <summary>
    /// These three trusted fields are set only after a run has checked the channel signature and
    /// the manifest hash. A later failed run leaves them unchanged, and the deep and advanced
    /// collectors read them.
    /// </summary>
    private JsonNode? trustedDiagnosticChannel;
    private string? trustedDiagnosticGame;
    private JsonObject? trustedDiagnosticLauncher;
    /// <summary>
    /// The int flags are 0 or 1 guards claimed with Interlocked.Exchange and released with
    /// Volatile.Write, so two async callers cannot both enter the same collector.
    /// </summary>
    private int advancedCollecting;
    private int deepCollecting;
    private JsonObject? lastDiagnostic;
    /// <summary>
    /// Cleared when each play attempt starts and set from the worker's process_id, so CaptureReport
    /// only observes a process that the latest play launched.
    /// </summary>
    private int? launchedPid;
    private int collecting;

    private readonly HttpClient http;
    private readonly string? fixtureCa;
    private readonly ChannelSignatureCache signatures = new();
    /// <summary>
    /// Kept between runs only while CanPlay stays true; the finally block of Run disposes it
    /// otherwise.
    /// </summary>
    private ReadyLaunch? verifiedBootstrap;
    /// <summary>
    /// Matches the repair-source marker anywhere in the message, case-sensitively.
    /// </summary>
    internal static bool MissingRepairSource(Exception error) =>
        error.Message.Contains("REPAIR_SOURCE_MISSING", StringComparison.Ordinal);
    public bool Busy { get; private set; }
    public bool CanPlay { get; private set; }
    /// <summary>
    /// Read with Volatile because DeepPlayReport sets and clears the flag from another async flow.
    /// </summary>
    internal bool DeepBusy => Volatile.Read(ref deepCollecting) != 0;
    public string LastReport { get; private set; } = "尚未檢查";
    public event Action<string, bool>? Progress;
    public event Action<JsonNode>? Channel;

    /// <summary>
    /// Passes null for the config and transport, so the internal constructor falls back to the
    /// embedded config and a new HttpClient.
    /// </summary>
    public Engine(string? client = null) : this(client, null!, null!, null)
    {
    }

    internal Engine(string? client, JsonNode config, HttpClient transport, string? certificate)
    {
        // Trimming the trailing separator keeps later joins consistent; for example "C:\Play\"
        // becomes "C:\Play".
        LauncherRoot = Path.GetFullPath(client ?? AppContext.BaseDirectory)
            .TrimEnd(Path.DirectorySeparatorChar);
        using Stream resource = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("launcher-config.json")!;
        Config = config ?? JsonNode.Parse(resource)!;
        // In the "game-subdir" layout the game lives in a Game folder below the launcher;
        // otherwise both share one folder.
        Client = LauncherUpdate.Layout(Config) == "game-subdir"
            ? Trust.Safe(LauncherRoot, "Game") : LauncherRoot;
        // Redirects are disabled, so a redirected channel or manifest URL cannot lead to another
        // host, and each request times out after 30 seconds.
        http = transport ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        { Timeout = TimeSpan.FromSeconds(30) };
        // When set, this certificate path is passed to the worker as SSL_CERT_FILE.
        fixtureCa = certificate;
    }

    /// <summary>
    /// stage names the step in progress, so the catch block can record where a run failed.
    /// </summary>
    public async Task<JsonNode> Run(string action)
    {
        if (Busy || DeepBusy) throw new InvalidOperationException("BUSY");
        // Only play attempts get an id; PlayHistory opens their record as "requested" before any
        // check runs, so failed plays are recorded too.
        string? attemptId = action == "play" ? Guid.NewGuid().ToString("N") : null;
        if (attemptId is not null)
        {
            launchedPid = null;
            var begin = new JsonObject
            {
                ["attempt_id"] = attemptId,
                ["requested_utc"] = DateTimeOffset.UtcNow.ToString("O"),
                ["launcher_version"] = Config["version"]?.DeepClone(),
                ["plan_sha256"] = Config["plan_sha256"]?.DeepClone(),
                ["status"] = "requested",
                ["code"] = "unknown"
            };
            PlayHistory.Begin(LauncherRoot, begin);
        }
        // The "is" pattern binds tighter than &&, so read-only mode applies to update or play
        // while the game is running.
        bool readOnly = action is "update" or "play" && ReadOnlyGame.GameRunning();
        // A pending repair is resumed in place of a plain update when the game is not running.
        if (action == "update" && !readOnly && LauncherUpdate.ResumeRepair(LauncherRoot)) action = "repair";
        // Reuse needs a previous successful run that left CanPlay true and a cached bootstrap that
        // is still valid for this config.
        bool reusable = action == "play" && CanPlay && verifiedBootstrap?.Valid(Config) == true;
        // CanPlay is cleared at once so play cannot be offered mid-run; only the success path sets
        // it again.
        Busy = true; CanPlay = false;
        string stage = "preflight";
        JsonNode? parsedChannel = null;
        try
        {
            if (readOnly) ReadOnlyGame.NoPendingWrites(LauncherRoot, Client, Config);
            if (action == "repair" || (action == "update" && !readOnly)) { Progress?.Invoke("更新前請先正常退出遊戲；更新完成後再按「開始遊戲」。", true); LauncherUpdate.RefuseGame(); }
            stage = "permission";
            string root = Trust.Safe(Client, ".zennevik-launcher");
            if (!readOnly) Directory.CreateDirectory(root);
            if (!readOnly)
            {
                // A uniquely named CreateNew probe fails fast on an unwritable folder before any
                // download starts, and it is deleted at once.
                string probe = Trust.Safe(root, "write-probe-" + Guid.NewGuid().ToString("N"));
                using (FileStream created = File.Open(probe, FileMode.CreateNew, FileAccess.Write)) { }
                File.Delete(probe);
            }
            if (!readOnly && LauncherUpdate.Layout(Config) == "game-subdir") await Task.Run(() => RootFallback.Ensure(LauncherRoot));
            Progress?.Invoke("正在檢查啟動器…", true);
            stage = "bootstrap";
            if (!reusable)
            {
                // The old verification is disposed and the field is nulled before Verify runs, so
                // a throwing Verify leaves no disposed object behind.
                verifiedBootstrap?.Dispose();
                verifiedBootstrap = null;
                verifiedBootstrap = await Task.Run(() => ReadyLaunch.Verify(root, Config));
            }
            stage = "registration";
            if (!readOnly) await RegistrationText.Recover(LauncherRoot, Config);
            Progress?.Invoke("正在確認發布版本…", true);
            stage = "channel";
            string channelUrl = (string)Config["channel_url"]!;
            byte[] channel = await Trust.Get(http, channelUrl);
            string origin = new Uri(channelUrl).GetLeftPart(UriPartial.Authority);
            stage = "signature";
            // The signature covers the exact channel bytes that were downloaded, before any
            // parsing.
            byte[] signature = await signatures.Get(http, channelUrl, channel, (string)Config["public_key"]!, (string)Config["key_id"]!);
            JsonNode releases = JsonNode.Parse(channel)!;
            parsedChannel = releases;
            JsonNode releasePlan = JsonNode.Parse(File.ReadAllBytes(Trust.Safe(root, "patcher-plan.json")))!;
            // A channel must use schema 1 and have a sequence of at least the bundled plan's
            // minimum_sequence; with a minimum of 40, sequence 39 is refused. A missing minimum
            // compares as false and does not refuse.
            int? sequence = (int?)releases["sequence"];
            if ((int?)releases["schema"] != 1 || sequence is null || sequence < (int?)releasePlan["minimum_sequence"])
                throw new InvalidDataException("Channel downgrade refused");
            ChannelMigration.CheckJournal(Config, releasePlan, releases, Trust.Safe(LauncherRoot, ".zennevik-launcher/self/active.json"));
            // This pin records the channel URL and sequence last accepted for this game folder.
            string channelPin = Trust.Safe(Client, ".zennevik-update/player-channel.json");
            if (File.Exists(channelPin))
            {
                JsonNode last = JsonNode.Parse(File.ReadAllBytes(channelPin))!;
                bool previousAllowed = ChannelMigration.PreviousAllowed(
                    Config, releasePlan, (string?)last["channel_url"]);
                // A URL change is refused unless migration allows the previous URL, in which case
                // the sequence must rise strictly. A lower sequence is always refused. An equal
                // sequence, such as 12 after 12, must carry an identical release object.
                if ((((string?)last["channel_url"] != channelUrl && !previousAllowed)
                    || sequence < (int?)last["sequence"])
                    || (previousAllowed && sequence <= (int?)last["sequence"])
                    || (sequence == (int?)last["sequence"] && !JsonNode.DeepEquals(last["release"], releases["release"])))
                    throw new InvalidDataException("Channel downgrade refused");
            }
            JsonNode release = releases["release"]!;
            string manifestPin = (string)release["manifest_sha256"]!;
            // The pin must be exactly 64 lowercase hex characters, the form Trust.Hex is compared
            // against below.
            if (manifestPin.Length != 64 || manifestPin.Any(c => !char.IsAsciiHexDigitLower(c)))
                throw new InvalidDataException("SIGNATURE");
            // The manifest host must match the signed channel's origin.
            if (new Uri((string)release["base_url"]!).GetLeftPart(UriPartial.Authority) != origin)
                throw new InvalidDataException("URL");
            stage = "manifest";
            // The cache is keyed by the manifest hash. Cached and downloaded files are both capped
            // at 2 MiB, and both must hash to the pin, so an edited cache file fails too.
            string cache = Trust.Safe(root, "cache/manifests/" + manifestPin + ".json");
            if (File.Exists(cache) && new FileInfo(cache).Length > 2 * 1024 * 1024)
                throw new InvalidDataException("BOOTSTRAP");
            byte[] bytes = File.Exists(cache) ? await File.ReadAllBytesAsync(cache)
                : await Trust.Get(http, (string)release["base_url"]! + "/manifest.json", 2 * 1024 * 1024);
            if (Trust.Hex(bytes) != manifestPin) throw new InvalidDataException("SIGNATURE");
            stage = "launcher_update";
            // Launcher self-update is prepared before the manifest is parsed. When Prepare returns
            // true the run ends with launcher_restart, and CanPlay stays false.
            if (readOnly) ReadOnlyGame.SameLauncher(releases, Config);
            if ((action == "update" || action == "repair" || readOnly)
                && await LauncherUpdate.Prepare(LauncherRoot, channel, signature, Config, http,
                    text => Progress?.Invoke(text, true), action))
                return new JsonObject { ["status"] = "launcher_restart", ["version"] = Config["version"]!.DeepClone() };
            stage = "manifest";
            JsonNode gameManifest = JsonNode.Parse(bytes)!;
            // Every key in the plan's compatibility object must deep-equal the same key in the
            // manifest's pair object, or the release is refused.
            if ((string)gameManifest["version"]! != (string)release["version"]! ||
                (string)gameManifest["profile"]! != (string)releasePlan["profile"]! ||
                releasePlan["compatibility"]!.AsObject().Any(k => !JsonNode.DeepEquals(k.Value, gameManifest["pair"]?[k.Key])))
                throw new InvalidDataException("Release changes fixed client/server compatibility");
            // Read-only mode cannot write the cache, so an uncached manifest means an update is
            // needed.
            if (readOnly && !File.Exists(cache))
                throw new IOException(ReadOnlyGame.NeedsUpdate);
            if (!File.Exists(cache))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
                await File.WriteAllBytesAsync(cache, bytes);
            }
            // Play is refused during maintenance or offline status, but only after the manifest
            // has been cached.
            if (action == "play" &&
                ((string)releases["server_status"]! is "maintenance" or "offline"))
                throw new InvalidDataException("MAINTENANCE");
            // Exact signed Channel bytes and their bundled baseline are the
            // authority for process-name filtering. Never infer current ELREFEN RO
            // identity from ELREFEN RO.exe on disk; that permits renamed/stale EXE spoofing.
            trustedDiagnosticChannel = releases.DeepClone();
            // The "files" entry for the game executable, when present, overrides the "requires"
            // hash.
            trustedDiagnosticGame = (string?)gameManifest["requires"]?["ELREFEN RO.exe"];
            foreach (JsonNode? record in gameManifest["files"]!.AsArray())
                if ((string?)record?["path"] == "ELREFEN RO.exe") trustedDiagnosticGame = (string?)record?["sha256"];
            trustedDiagnosticLauncher = new JsonObject
            {
                ["version"] = Config["version"]?.DeepClone(),
                ["plan_sha256"] = Config["plan_sha256"]?.DeepClone(),
                ["layout"] = LauncherUpdate.Layout(Config)
            };
            // Listeners receive the channel only after its signature, sequence and manifest checks
            // pass.
            Channel?.Invoke(releases);
            stage = "registration";
            if (!readOnly) await RegistrationText.ApplyIfRequired(LauncherRoot, Config, gameManifest);
            Progress?.Invoke(action == "repair" ? "正在檢查及修復遊戲檔案…" : "正在檢查遊戲及準備更新…", true);
            stage = "game_runtime";
            // In read-only mode the runtime check gets a callback that refuses writes; otherwise
            // it may write.
            await Task.Run(() => GameRuntime.Ensure(Client, readOnly ? ReadOnlyGame.RefuseWrite : null));
            stage = action == "play" ? "launch" : "game_update";
            // The history record gets the expected executable hash, chosen the same way as the
            // trusted pin above.
            if (attemptId is not null)
                PlayHistory.Update(LauncherRoot, attemptId, p => {
                    p["published_manifest_sha256"] = manifestPin; p["sequence"] = sequence;
                    p["game_version"] = release["version"]?.DeepClone();
                    p["expected_game_sha256"] = gameManifest["requires"]?["ELREFEN RO.exe"]?.DeepClone();
                    foreach (JsonNode? record in gameManifest["files"]!.AsArray())
                        if ((string?)record?["path"] == "ELREFEN RO.exe")
                            p["expected_game_sha256"] = record?["sha256"]?.DeepClone();
                });
            JsonNode result = await Worker(root, action, channel, gameManifest, readOnly, attemptId);
            if (action == "play") launchedPid = (int?)result["process_id"];
            if (action == "repair") LauncherUpdate.CompleteRepair(LauncherRoot);
            result["bootstrap_reused"] = reusable;
            // The count adds one for patcher-plan.json itself, so three bootstrap entries report 4
            // files; the bytes are the plan's size plus each entry's size.
            result["bootstrap_hashed_files"] = reusable ? 0 : releasePlan["bootstrap_files"]!.AsArray().Count + 1;
            result["bootstrap_hashed_bytes"] = reusable ? 0 : new FileInfo(Trust.Safe(root, "patcher-plan.json")).Length
                + releasePlan["bootstrap_files"]!.AsArray().Sum(r => (long)r["size"]!);
            var diagnostic = Diagnostics.Create(action, "complete", Config, releases, null, result);
            if (attemptId is not null)
            {
                diagnostic["attempt_id"] = attemptId;
                PlayHistory.Finish(LauncherRoot, attemptId, diagnostic);
            }
            // read_only_ready is added after PlayHistory.Finish, so the play history record does
            // not contain it.
            diagnostic["read_only_ready"] = result["read_only_ready"]?.DeepClone();
            lastDiagnostic = diagnostic;
            Diagnostics.AddInstalled(diagnostic, Client);
            LastReport = Diagnostics.Share(diagnostic, null);
            Diagnostics.Save(LauncherRoot, diagnostic);
            // status.json is best effort: IO and access errors are ignored, and the result is
            // still returned.
            try
            {
                File.WriteAllText(Trust.Safe(root, "status.json"), new JsonObject
                {
                    ["launcher_version"] = Config["version"]!.DeepClone(),
                    ["status"] = result["status"]!.DeepClone(),
                    ["game_version"] = result["version"]?.DeepClone(),
                    ["process_id"] = result["process_id"]?.DeepClone(),
                    ["fast_path"] = result["fast_path"]?.DeepClone(),
                    ["game_hashed_bytes"] = result["game_hashed_bytes"]?.DeepClone()
                }.ToJsonString());
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            // Success enables play unless the action was a rollback or the server is in
            // maintenance or offline.
            CanPlay = action != "rollback" && ((string?)releases["server_status"]! is not "maintenance" and not "offline");
            // Only an up_to_date or committed result binds the verified bootstrap to these channel
            // bytes.
            if (CanPlay && (string?)result["status"] is "up_to_date" or "committed")
                verifiedBootstrap?.Bind(channel);
            return result;
        }
        catch (Exception error)
        {
            // parsedChannel is null when the run fails before the channel is parsed, so Create
            // receives a null release list at early stages.
            var diagnostic = Diagnostics.Create(action, stage, Config, parsedChannel!, error);
            // On failure the same history, report and save steps run, then throw rethrows the
            // original exception with its stack.
            if (attemptId is not null)
            {
                diagnostic["attempt_id"] = attemptId;
                PlayHistory.Finish(LauncherRoot, attemptId, diagnostic);
            }
            lastDiagnostic = diagnostic;
            Diagnostics.AddInstalled(diagnostic, Client);
            LastReport = Diagnostics.Share(diagnostic, error);
            Diagnostics.Save(LauncherRoot, diagnostic, error);
            throw;
        }
        finally
        {
            // Whenever CanPlay is false, including failures and launcher restarts, the cached
            // verification is dropped so the next run verifies again.
            if (!CanPlay) { verifiedBootstrap?.Dispose(); verifiedBootstrap = null; }
            Busy = false;
        }
    }

    /// <summary>
    /// Any exception from the capture becomes an observation_unavailable object instead of failing
    /// the report.
    /// </summary>
    private async Task<JsonObject> Observe(int? pid)
    {
        try { return await Task.Run(() => StartupObservation.Capture(Client, pid)); }
        catch
        {
            return new JsonObject { ["root_cause"] = "unknown", ["status"] = "observation_unavailable", ["gameplay_verified"] = false };
        }
    }

    internal async Task<string> CaptureReport()
    {
        // A second caller gets the current LastReport at once rather than waiting for or repeating
        // the capture.
        if (Interlocked.Exchange(ref collecting, 1) != 0) return LastReport;
        try
        {
            // Uses a copy of the last run's diagnostic, or a fresh startup diagnostic when no run
            // has finished.
            var report = lastDiagnostic?.DeepClone() as JsonObject
                ?? Diagnostics.Create("startup", "preflight", Config);
            // The launched process id is passed only when the last diagnostic came from a play.
            report["startup_observation"] = await Observe((string?)report["action"] == "play" ? launchedPid : null);
            Diagnostics.AddInstalled(report, Client);
            LastReport = Diagnostics.Share(report);
            Diagnostics.Save(LauncherRoot, report);
            return LastReport;
        }
        finally { Volatile.Write(ref collecting, 0); }
    }

    internal async Task<DeepStartup.Result> DeepPlayReport()
    {
        // Deep collection cannot overlap a run. The flag also blocks Run and Settings through
        // DeepBusy.
        if (Busy || Interlocked.Exchange(ref deepCollecting, 1) != 0) throw new InvalidOperationException("BUSY");
        try
        {
            var original = PlayHistory.Last(LauncherRoot);
            var channel = trustedDiagnosticChannel?.DeepClone();
            string? gamePin = trustedDiagnosticGame;
            var result = await Task.Run(() => DeepStartup.Capture(LauncherRoot, Client, original,
                channel, gamePin, true, 5000, trustedDiagnosticLauncher?.DeepClone() as JsonObject));
            // The collector version and the sanitized original attempt are added after capture;
            // the summary file is written only when a report folder was made.
            result.Summary["collector_version"] = Config["version"]?.DeepClone();
            result.Summary["original_attempt"] = PlayHistory.Sanitize(original);
            if (result.Folder is not null)
                File.WriteAllText(Trust.Safe(result.Folder, "summary.json"),
                    result.Summary.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            return result;
        }
        finally { Volatile.Write(ref deepCollecting, 0); }
    }

    internal async Task<string> AdvancedPlayReport()
    {
        // Unlike the deep collector, this one also refuses while a deep collection runs.
        if (Busy || DeepBusy || Interlocked.Exchange(ref advancedCollecting, 1) != 0)
            throw new InvalidOperationException("BUSY");
        try
        {
            var original = PlayHistory.Last(LauncherRoot);
            var channel = trustedDiagnosticChannel?.DeepClone();
            string? gamePin = trustedDiagnosticGame;
            var result = await Task.Run(() => AdvancedStartup.Capture(Client, original, channel, gamePin,
                null, null, trustedDiagnosticLauncher?.DeepClone() as JsonObject));
            AdvancedStartup.Save(LauncherRoot, result);
            return AdvancedStartup.Share(result);
        }
        finally { Volatile.Write(ref advancedCollecting, 0); }
    }

    internal string LastPlayReport()
        => PlayHistory.ShareLast(LauncherRoot);

    /// <summary>
    /// Disposes the cached bootstrap and the HttpClient, including one passed in through the
    /// internal constructor.
    /// </summary>
    public void Dispose()
    {
        verifiedBootstrap?.Dispose();
        verifiedBootstrap = null;
        http.Dispose();
    }

    /// <summary>
    /// Runs one action in the bundled Python worker: it sends one JSON request, reads JSON messages
    /// line by line, and returns the final result.
    /// </summary>
    private async Task<JsonNode> Worker(string root, string action, byte[] channel,
        JsonNode gameManifest, bool readOnly = false, string? attemptId = null)
    {
        string python = Trust.Safe(root, "runtime/python.exe");
        var startInfo = new ProcessStartInfo(python)
        {
            WorkingDirectory = root,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        // -I runs Python isolated from user site and environment settings, -B skips writing
        // bytecode, and -X utf8 forces UTF-8 mode.
        foreach (string argument in new[] { "-I", "-B", "-X", "utf8", "-m", "client_launcher_worker" })
            startInfo.ArgumentList.Add(argument);
        // Inherited variables that change module search or TLS trust are removed; SSL_CERT_FILE is
        // set again only for a supplied certificate.
        foreach (string name in new[] { "PYTHONPATH", "PYTHONHOME", "PYTHONSTARTUP",
                                        "SSL_CERT_FILE", "SSL_CERT_DIR" })
            startInfo.Environment.Remove(name);
        if (fixtureCa is not null) startInfo.Environment["SSL_CERT_FILE"] = fixtureCa;
        using var worker = Process.Start(startInfo)!;
        var request = new JsonObject
        {
            ["action"] = action,
            ["channel"] = Convert.ToBase64String(channel),
            ["read_only"] = readOnly,
            ["attempt_id"] = attemptId
        };
        // Closing stdin after the single request line gives the worker end-of-input.
        await worker.StandardInput.WriteLineAsync(request.ToJsonString());
        worker.StandardInput.Close();
        // stderr is drained concurrently so a full error pipe cannot stall the worker while stdout
        // is read.
        var stderr = worker.StandardError.ReadToEndAsync();
        JsonNode? result = null;
        JsonNode? failure = null;
        string? failureMessage = null;
        string? failureKind = null;
        // Each stdout line must be one JSON message; a non-JSON line throws from Parse, and
        // unknown message types are ignored.
        while (await worker.StandardOutput.ReadLineAsync() is { } line)
        {
            JsonNode message = JsonNode.Parse(line)!;
            switch ((string?)message["type"])
            {
                case "phase": Progress?.Invoke((string?)message["phase"] == "launch" ? "正在驗證啟動檔並啟動遊戲…" : "檔案或準備狀態已變更，正在重新檢查…", true); break;
                case "progress": Progress?.Invoke(VerificationProgress(message), true); break;
                // The spawn observer starts only when PlayHistory accepts the reported identity
                // for this attempt.
                case "launch171":
                    if (attemptId is not null && PlayHistory.Spawned(LauncherRoot, attemptId, message["identity"]))
                        PlayHistory.SpawnObserver(LauncherRoot, attemptId);
                    break;
                case "result": result = message["result"]!.DeepClone(); break;
                case "error": failureMessage = (string?)message["message"]; failureKind = (string?)message["kind"];
                    failure = message["os_error"]?.DeepClone(); break;
            }
        }
        await worker.WaitForExitAsync();
        string details = await stderr;
        // Success needs both exit code 0 and a result message; an error message alone does not
        // fail a run that exits 0 with a result.
        if (worker.ExitCode != 0 || result is null)
            throw new Diagnostics.WorkerFailure(failureMessage ?? "WORKER", failureKind,
                worker.ExitCode, details, JsonNode.Parse(channel)!, gameManifest, failure);
        return result;
    }

    /// <summary>
    /// With bytes 52428800 and file_bytes 104857600 the text shows 50.0 / 100.0 MiB and a
    /// whole-number percent of 50. A missing, zero or out-of-range total shows only the file count.
    /// </summary>
    internal static string VerificationProgress(JsonNode message)
    {
        if ((string?)message["phase"] == "launch") return "正在驗證啟動檔並啟動遊戲…";
        string text = $"正在校驗及更新，已檢查 {message["files"]} 個檔案";
        if (message["bytes"] is JsonValue currentValue &&
            currentValue.TryGetValue<long>(out long currentBytes))
        {
            if (message["file_bytes"] is JsonValue totalValue &&
                totalValue.TryGetValue<long>(out long totalBytes) &&
                totalBytes > 0 && currentBytes >= 0 && currentBytes <= totalBytes)
            {
                double currentMiB = currentBytes / 1048576.0;
                double totalMiB = totalBytes / 1048576.0;
                return $"{text}；目前檔案 {currentMiB:F1} / {totalMiB:F1} MiB（{currentBytes / (double)totalBytes:P0}）…";
            }
        }
        return text + "…";
    }

    /// <summary>
    /// The settings tool is hashed and compared to settings_sha256 before it starts. The
    /// __COMPAT_LAYER value RunAsInvoker asks Windows not to elevate it. The process is started and
    /// not awaited.
    /// </summary>
    public void Settings()
    {
        if (Busy || DeepBusy) throw new InvalidOperationException("BUSY");
        string exe = Trust.Safe(Client, "opensetup.exe");
        if (Trust.Hex(File.ReadAllBytes(exe)) != (string)Config["settings_sha256"]!)
            throw new InvalidDataException("BOOTSTRAP");
        Process.Start(new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            WorkingDirectory = Client,
            Environment = { ["__COMPAT_LAYER"] = "RunAsInvoker" }
        });
    }

    /// <summary>
    /// The reason text is followed by a line with the diagnostic error code.
    /// </summary>
    public static string Explain(Exception error)
        => ExplainReason(error) + "\n錯誤碼：" + Diagnostics.Code(error);

    /// <summary>
    /// The checks run in order and the first match wins, so specific markers and codes are tested
    /// before broad substrings such as "space" or "lock". A message with both "BOOTSTRAP" and
    /// "lock" gets the bootstrap text.
    /// </summary>
    private static string ExplainReason(Exception error)
    {
        string m = error.Message;
        if (m.Contains("Unapproved062 profile/version", StringComparison.Ordinal))
            return "目前更新工具尚未支援此正式版本。請關閉啟動器後重新開啟，先完成啟動器更新；不要反覆修復或重裝遊戲。";
        if (m.Contains("LAUNCHER_IDENTITY", StringComparison.Ordinal)) return "啟動器版本與更新內容不一致，已停止更新以保護檔案。請保留遊戲資料並回報，等待官方修正版。";
        if (Diagnostics.Code(error) == "L104") return "無法存取遊戲資料夾或檔案。請正常退出遊戲及其他啟動器，確認已完整解壓到有寫入權限的位置。如持續出現，請使用「問題回報」；勿以系統管理員執行遊戲。";
        if (Diagnostics.Code(error) == "L101") return "目前有遊戲正在執行，且此版本需要更新或修復。請先正常退出所有遊戲再更新；不會自動結束第一個遊戲。";
        if (Diagnostics.Code(error) == "L102") return "檔案正被另一個程序使用。請正常退出遊戲，並關閉其他啟動器或設定工具後再按「重新檢查」。";
        if (Diagnostics.Code(error) == "L501") return "暫時無法連接更新服務。請稍後按「重新檢查」；持續出現時，請使用「問題回報」提供錯誤碼。";
        if (Diagnostics.Code(error) == "L503") return "下載途中連線中斷，自動重試後仍未完成。現有安裝與復原紀錄會保留；請稍後按「重新檢查」，持續出現時使用「問題回報」。";
        if (Diagnostics.Code(error) == "L502") return "連接更新服務逾時。請稍後按「重新檢查」；現有遊戲檔案與復原紀錄會保留。";
        if (m.Contains("Registration text baseline differs")) return "帳號說明檔案與這次更新的版本不符，已停止更新。請保留資料夾並使用「問題回報」。";
        if (m.Contains("Unexpected registration transaction")) return "帳號說明更新的復原紀錄不符，已停止更新。請保留資料夾並回報，勿自行刪除紀錄。";
        if (error is FileNotFoundException or DirectoryNotFoundException) return "缺少遊戲或啟動器檔案。請重新完整解壓安裝包到可寫入的資料夾，保留 Launcher 與 Game 資料夾一起使用。";
        if (m.Contains("MAINTENANCE")) return "伺服器維護中。更新已保留，請依公告稍後再開始遊戲。";
        if (m.Contains("SIGNATURE") || m.Contains("Base-64")) return "版本清單無法驗證。請稍後重試；持續出現時請回報，切勿使用來歷不明的補丁。";
        if (m.Contains("BOOTSTRAP")) return "啟動器檔案不完整或被修改。請重新解壓官方完整安裝包。";
        if (m.Contains("BRAND_MIGRATION")) return "此啟動器更新未包含目前使用的入口，已停止更新。請保留資料夾並回報，等待相容版本。";
        if (m.Contains("CHANNEL_MIGRATION")) return "更新渠道尚未就緒或版本紀錄不符，已停止更新。請保留遊戲資料，稍後重試並回報問題。";
        if (m.Contains("UPGRADE_GATE")) return "這次更新需要新版啟動器。請重新開啟以檢查啟動器更新；持續出現時請回報。";
        if (m.Contains("UPGRADE_PATH")) return "找不到適合目前檔案的完整更新路徑，已停止更新。請使用「修復檔案」或複製問題回報。";
        if (m.Contains("matching game") || m.Contains("Close all")) return "遊戲仍在執行。請正常退出遊戲，再按「重新檢查」。";
        if (MissingRepairSource(error))
            return "修復未完成：缺少或損壞的基線檔案尚無可信修復下載。請保留目前完整安裝資料夾，不要刪除或覆蓋。\n\n"
                + "請按「完整包復原說明」前往官網 https://game-portal.example/download/ ，依公告取得與目前伺服器相容、列明版本及 SHA256 的正式完整包。"
                + "下載尚未開放、版本或校驗資料不完整時，請使用「設定 → 問題回報」，等待客服提供已批准的完整包；不要改用其他來源。\n\n"
                + "取得完整包後，依官方校驗及安裝說明，完整解壓到另一個可寫入的新資料夾，再開啟其中的 ELREFEN RO Launcher.exe。"
                + "不要合併舊 Game 資料夾或搬回舊 EXE／GRF；舊截圖、快捷鍵及個人設定先留在原位置，待新安裝確認可用後再按官方說明移轉。";
        if (m.Contains("baseline") || m.Contains("prerequisite")) return "遊戲檔案與此版本不符。請使用「修復檔案」；舊版若跨過多個補丁，請使用新版完整安裝包。";
        if (m.Contains("compatibility")) return "此更新與目前伺服器配對不符，已停止更新。請等待正式相容版本。";
        // 112 in the low 16 bits of HResult is the Windows disk-full error code.
        if (m.Contains("space") || error is IOException io && (io.HResult & 0xffff) == 112)
            return "磁碟空間不足。請清出空間後重試；現有遊戲版本已保留。";
        if (error is UnauthorizedAccessException) return "此資料夾無法寫入。請把完整遊戲資料夾放到你有寫入權限的位置，例如 D:\\Games\\ELREFEN RO。";
        if (m.Contains("checksum") || m.Contains("size mismatch")) return "下載檔案未通過校驗，尚未套用。請重新檢查；持續出現時請回報。";
        if (m.Contains("lock") || m.Contains("used by another") || m.Contains("BUSY")) return "檔案正被另一個程序使用。請關閉其他啟動器或設定工具後重試。";
        // Network-type exceptions and timeout texts fall through to here; anything unmatched gets
        // the generic recheck advice.
        if (error is HttpRequestException or TaskCanceledException || m.Contains("timed out") || m.Contains("urlopen")) return "暫時無法連接更新服務。請檢查網路後按「重新檢查」，未完成的更新不會啟動。";
        return "未能完成檢查或更新。請重新檢查以自動復原；持續出現時，使用「問題回報」複製狀況。";
    }
}
