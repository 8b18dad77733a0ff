/*
 * Finds running copies of the client's game executable and reports on them as JSON: process state,
 * CPU time, memory, threads and top-level windows. Capture takes one-off snapshots of every
 * matching process, waits 500 ms, and snapshots them again to get a CPU delta. OpenExactAttempt
 * and OpenAttempt confirm a given pid by checking both its image path and its creation time. They
 * return a PinnedAttempt that keeps that process handle open so it can be sampled later. Every
 * probe catches the Win32 and process exceptions it expects and records a status string in the
 * JSON instead of throwing.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;

namespace ZENNEVIK.Launcher;
internal static class StartupObservation
{
    /// <summary>
    /// Owns both the Process and the native handle it is built from, and Dispose releases both.
    /// While the handle stays open, later queries made through it stay on the process that was
    /// confirmed at open time.
    /// </summary>
    internal sealed class PinnedAttempt(Process process, Microsoft.Win32.SafeHandles.SafeProcessHandle handle) : IDisposable
    {
        private Process p = process;
        private Microsoft.Win32.SafeHandles.SafeProcessHandle h = handle;
        internal Microsoft.Win32.SafeHandles.SafeProcessHandle NativeHandle => h;
        /// <summary>
        /// A zero wait result means the handle is signalled, so the process has exited.
        /// </summary>
        internal bool Exited => WaitForSingleObject(h, 0) == 0;
        /// <summary>
        /// Builds a per-thread report whose status stays "not_collected" unless the thread list was
        /// read without error. Each thread's own failure is recorded on that thread's entry and
        /// does not abort the loop.
        /// </summary>
        internal JsonObject Threads()
        {
            var o = new JsonObject { ["status"] = "not_collected", ["items"] = new JsonArray() };
            // 0x102 is WAIT_TIMEOUT, meaning the process is still running. For an exited or
            // unknown process the empty result is returned as is.
            if (WaitForSingleObject(h, 0) != 0x102) return o;
            try
            {
                p.Refresh(); var ts = p.Threads; var a = (JsonArray)o["items"]!;
                // thread_count and truncated describe the whole list, while items is capped at
                // MaxWindows (16) entries. For example, 40 threads give thread_count 40, truncated
                // true and 16 items.
                o["thread_count"] = ts.Count; o["truncated"] = ts.Count > MaxWindows;
                foreach (ProcessThread t in ts) using (t)
                {
                    if (a.Count == MaxWindows) break;
                    var v = new JsonObject { ["status"] = "not_collected" };
                    try
                    {
                        var s = t.ThreadState; v["thread_id"] = t.Id;
                        // Enum.IsDefined guards against values the enum does not name, so unnamed
                        // values are written as "Unknown".
                        v["state"] = Enum.IsDefined(s) ? s.ToString() : "Unknown";
                        if (s == System.Diagnostics.ThreadState.Wait)
                        {
                            var r = t.WaitReason;
                            v["wait_reason"] = Enum.IsDefined(r) ? r.ToString() : "Unknown";
                        }
                        v["cpu_total_ms"] = t.TotalProcessorTime.TotalMilliseconds;
                        v["status"] = "collected";
                    }
                    catch (Win32Exception e) { v["winerror"] = e.NativeErrorCode; }
                    catch (InvalidOperationException) { }
                    a.Add(v);
                }
                o["status"] = "collected";
            }
            catch (Win32Exception e) { o["winerror"] = e.NativeErrorCode; }
            catch (InvalidOperationException) { }
            catch (PlatformNotSupportedException) { o["status"] = "unsupported"; }
            return o;
        }
        internal JsonObject Sample()
        {
            var o = Snapshot(p, h); o["utc"] = DateTimeOffset.UtcNow.ToString("O");
            // Windows are enumerated only when Snapshot saw the process alive, so exited processes
            // carry no windows key.
            if ((string)o["state"]! == "alive") o["windows"] = Windows(p.Id);
            return o;
        }
        public void Dispose() { h.Dispose(); p.Dispose(); }
    }
    /// <summary>
    /// Uses the default access of limited query plus SYNCHRONIZE, which is enough for the image,
    /// time and wait calls made later.
    /// </summary>
    internal static PinnedAttempt? OpenExactAttempt(string client, int pid, long creation, out string state, out int? winerror) => OpenExactAttempt(client, pid, creation, out state, out winerror, PROCESS_QUERY_LIMITED | SYNCHRONIZE);
    /// <summary>
    /// Returns a PinnedAttempt only when pid, image path and creation FILETIME all agree. Otherwise
    /// it returns null, disposes the handle, and sets state to one of: identity_unconfirmed,
    /// process_gone, access_denied, identity_mismatch or not_collected.
    /// </summary>
    internal static PinnedAttempt? OpenExactAttempt(string client, int pid, long creation, out string state, out int? winerror, uint access)
    {
        state = "identity_unconfirmed";
        winerror = null;
        // A non-positive pid or creation time cannot identify a process, so state stays
        // identity_unconfirmed.
        if (pid <= 0 || creation <= 0) return null;
        var h = OpenProcess(access, false, pid);
        if (h.IsInvalid)
        {
            winerror = Marshal.GetLastWin32Error();
            // ERROR_INVALID_PARAMETER from OpenProcess is treated as the pid no longer existing.
            state = winerror is ERROR_INVALID_PARAMETER ? "process_gone" : winerror is ERROR_ACCESS_DENIED ? "access_denied" : "not_collected";
            h.Dispose();
            return null;
        }
        try
        {
            var image = Image(h);
            if (image is null) { winerror = Marshal.GetLastWin32Error(); state = winerror is ERROR_ACCESS_DENIED ? "access_denied" : "not_collected"; h.Dispose(); return null; }
            // Paths are normalised with GetFullPath and compared case-insensitively, so equivalent
            // spellings of the same path still match.
            if (!string.Equals(Path.GetFullPath(image), Path.GetFullPath(Path.Combine(client, "ELREFEN RO.exe")), StringComparison.OrdinalIgnoreCase))
            { state = "identity_mismatch"; h.Dispose(); return null; }
            if (!GetProcessTimes(h, out var created, out _, out _, out _)) { state = "not_collected"; h.Dispose(); return null; }
            // Checking the creation time rejects a different process that has reused the same pid
            // and image.
            if (created != creation) { state = "identity_mismatch"; h.Dispose(); return null; }
            // state is set to matched only here, after every check has passed.
            var p = Process.GetProcessById(pid); state = "matched"; return new PinnedAttempt(p, h);
        }
        catch (Win32Exception e) { winerror = e.NativeErrorCode; state = winerror is ERROR_ACCESS_DENIED ? "access_denied" : "not_collected"; h.Dispose(); return null; }
        catch (ArgumentException) { state = "process_gone"; h.Dispose(); return null; }
        catch (InvalidOperationException) { state = "process_gone"; h.Dispose(); return null; }
        catch (IOException) { state = "not_collected"; h.Dispose(); return null; }
    }
    /// <summary>
    /// Performs the same identity checks as OpenExactAttempt, but reports a different set of reason
    /// strings. Any failure to open the process is reported as process_unavailable rather than
    /// being split by error code.
    /// </summary>
    internal static PinnedAttempt? OpenAttempt(string client, int pid, long creation, out string reason)
    {
        reason = "identity_unconfirmed";
        if (pid <= 0 || creation <= 0) return null;
        var h = OpenProcess(PROCESS_QUERY_LIMITED | SYNCHRONIZE, false, pid);
        if (h.IsInvalid) { h.Dispose(); reason = "process_unavailable"; return null; }
        try
        {
            var image = Image(h);
            if (image is null || !string.Equals(Path.GetFullPath(image), Path.GetFullPath(Path.Combine(client, "ELREFEN RO.exe")), StringComparison.OrdinalIgnoreCase)) { reason = "image_mismatch"; h.Dispose(); return null; }
            if (!GetProcessTimes(h, out var created, out _, out _, out _) || created != creation) { reason = "creation_mismatch"; h.Dispose(); return null; }
            var p = Process.GetProcessById(pid); reason = "pid_image_and_creation_match";
            return new PinnedAttempt(p, h);
        }
        catch (Exception ex) when (ex is Win32Exception or ArgumentException or InvalidOperationException or IOException) { h.Dispose(); reason = "process_unavailable"; return null; }
    }
    /// <summary>
    /// Always returns a JSON object: expected I/O, access and process exceptions become
    /// observation_error_kind, and elapsed_ms is written even on failure.
    /// </summary>
    internal static async Task<JsonObject> Capture(string client, int? workerPid = null)
    {
        var sw = Stopwatch.StartNew();
        var obs = new JsonObject { ["schema"] = 1, ["utc"] = DateTimeOffset.UtcNow.ToString("O"), ["root_cause"] = "unknown", ["gameplay_verified"] = false, ["worker_pid"] = workerPid, ["worker_pid_relation"] = "unconfirmed", ["sample_interval_ms"] = 500 };
        var exact = new List<Process>(); var handles = new List<Microsoft.Win32.SafeHandles.SafeProcessHandle>(); var rows = new JsonArray(); int unresolved = 0;
        try
        {
            var game = Path.GetFullPath(Path.Combine(client, "ELREFEN RO.exe"));
            // Ordering the worker pid first keeps it inside both the 32-candidate cap and the
            // MaxProcesses cap.
            foreach (var p in Process.GetProcessesByName("ELREFEN RO").OrderBy(p => p.Id == workerPid ? 0 : 1).Take(32))
            {
                try
                {
                    // Once four processes have matched, further candidates are only counted as
                    // unresolved.
                    if (exact.Count == MaxProcesses) { p.Dispose(); unresolved++; continue; }
                    var h = OpenProcess(PROCESS_QUERY_LIMITED | SYNCHRONIZE, false, p.Id);
                    if (h.IsInvalid) { h.Dispose(); unresolved++; p.Dispose(); continue; }
                    var image = Image(h); if (image is null) { h.Dispose(); unresolved++; p.Dispose(); continue; }
                    // A same-named process running from another folder is skipped without counting
                    // as unresolved.
                    if (!string.Equals(Path.GetFullPath(image), game, StringComparison.OrdinalIgnoreCase)) { h.Dispose(); p.Dispose(); continue; }
                    exact.Add(p); handles.Add(h);
                    rows.Add(Snapshot(p, h));
                }
                catch (Win32Exception) { unresolved++; p.Dispose(); }
                catch (InvalidOperationException) { unresolved++; p.Dispose(); }
            }
            // The single 500 ms delay is shared by all matched processes and is skipped when none
            // matched.
            if (exact.Count > 0) await Task.Delay(500).ConfigureAwait(false);
            for (int i = 0; i < exact.Count; i++)
            {
                var row = (JsonObject)rows[i]!;
                var after = Snapshot(exact[i], handles[i]);
                var before = (double?)row["cpu_total_ms"];
                var end = (double?)after["cpu_total_ms"];
                row["after"] = after;
                // The delta is clamped at zero and is null when either sample lacks CPU time. For
                // example, 1200 ms before and 1450 ms after give 250.
                row["cpu_delta_ms"] = before is not null && end is not null ? Math.Max(0, end.Value - before.Value) : (double?)null;
                row["windows"] = (string)after["state"]! == "alive" ? Windows(exact[i].Id) : new JsonObject { ["status"] = "not_observed_after_exit_or_unknown" };
                if (exact[i].Id == workerPid) obs["worker_pid_relation"] = "same_install_image_observed_not_gameplay_proof";
            }
            // This runs after the loop, so it overrides any earlier relation only when the worker
            // pid never matched.
            if (workerPid is not null && !exact.Any(p => p.Id == workerPid)) obs["worker_pid_relation"] = "not_observed_exit_or_access_or_identity_unknown";
            obs["processes"] = rows; obs["unresolved_or_truncated_candidates"] = unresolved;
            // 33,554,432 bytes is 32 MiB, and larger files are not hashed.
            if (File.Exists(game) && new FileInfo(game).Length <= 33_554_432)
            {
                using var f = File.OpenRead(game);
                obs["installed_game_sha256"] = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(f));
            }
            obs["application_WER"] = new JsonObject { ["status"] = "not_collected", ["reason"] = "no_crash_attributed_to_this_attempt" };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException) { obs["observation_error_kind"] = ex.GetType().Name; }
        finally { foreach (var h in handles) h.Dispose(); foreach (var p in exact) p.Dispose(); obs["elapsed_ms"] = sw.ElapsedMilliseconds; }
        return obs;
    }
    /// <summary>
    /// MaxWindows also caps the number of thread entries in Threads.
    /// </summary>
    private const int MaxProcesses = 4, MaxWindows = 16;
    private const uint PROCESS_QUERY_LIMITED = 0x1000, SYNCHRONIZE = 0x100000;
    private const int ERROR_ACCESS_DENIED = 5, ERROR_INVALID_PARAMETER = 87;
    [StructLayout(LayoutKind.Sequential)] internal struct Rect { public int Left, Top, Right, Bottom; }
    /// <summary>
    /// The strict comparisons mean rectangles that only share an edge do not intersect. For
    /// example, a.Right 100 and b.Left 100 gives false.
    /// </summary>
    internal static bool Intersects(Rect a, Rect b) => a.Right > b.Left && a.Left < b.Right && a.Bottom > b.Top && a.Top < b.Bottom;
    [DllImport("user32.dll", SetLastError = true)] private static extern bool EnumWindows(WindowCallback callback, nint parameter);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint process);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint window);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint window, out Rect rect);
    [DllImport("user32.dll")] private static extern nint MonitorFromRect(ref Rect rect, uint flags);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint window, int attribute, out int value, int size);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageName(nint process, uint flags, StringBuilder text, ref int length);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern Microsoft.Win32.SafeHandles.SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")] private static extern bool GetExitCodeProcess(Microsoft.Win32.SafeHandles.SafeProcessHandle process, out uint exitCode);
    [DllImport("kernel32.dll")] private static extern uint WaitForSingleObject(Microsoft.Win32.SafeHandles.SafeProcessHandle process, uint timeout);
    [DllImport("kernel32.dll")] private static extern bool GetProcessTimes(Microsoft.Win32.SafeHandles.SafeProcessHandle process, out long created, out long exited, out long kernel, out long user);
    private delegate bool WindowCallback(nint window, nint parameter);
    private static string? Image(Microsoft.Win32.SafeHandles.SafeProcessHandle handle)
    {
        // len passes in the buffer capacity of 32,768 characters, and the call writes back the
        // actual length.
        var text = new StringBuilder(32_768); int len = text.Capacity;
        return QueryFullProcessImageName(handle.DangerousGetHandle(), 0, text, ref len) ? text.ToString() : null;
    }
    /// <summary>
    /// The state is exited, alive or unknown, and becomes exited_or_inaccessible if the Process
    /// object throws InvalidOperationException. The exit code is filled in only for exited
    /// processes.
    /// </summary>
    private static JsonObject Snapshot(Process process, Microsoft.Win32.SafeHandles.SafeProcessHandle handle)
    {
        var o = new JsonObject { ["pid"] = process.Id, ["state"] = "unknown", ["exit_code"] = null };
        try
        {
            var result = WaitForSingleObject(handle, 0);
            if (result == 0) { o["state"] = "exited"; if (GetExitCodeProcess(handle, out var code)) o["exit_code"] = code; return o; }
            // Any wait result other than signalled or timeout leaves state as unknown.
            if (result != 0x102) return o;
            o["state"] = "alive";
            if (GetProcessTimes(handle, out var creation, out _, out var kernel, out var user))
            {
                // FILETIME counts in 100 ns units, so dividing by 10,000 gives milliseconds. For
                // example, 25,000,000 units of kernel plus user time is 2500 ms.
                o["start_utc"] = DateTime.FromFileTimeUtc(creation).ToString("O"); o["cpu_total_ms"] = (kernel + user) / 10_000.0;
            }
            process.Refresh(); o["working_set_bytes"] = process.WorkingSet64;
        }
        catch (Win32Exception e) { o["query_winerror"] = e.NativeErrorCode; }
        catch (InvalidOperationException) { o["state"] = "exited_or_inaccessible"; }
        return o;
    }
    /// <summary>
    /// Lists top-level windows owned by pid. enum_completed is false whenever the callback stops
    /// early, because EnumWindows then returns false.
    /// </summary>
    private static JsonObject Windows(int pid)
    {
        var windows = new JsonArray(); bool truncated = false; int enumerated = 0;
        bool completed = EnumWindows((window, _) => {
            // A hard limit of 8192 windows bounds the scan.
            if (++enumerated > 8192) { truncated = true; return false; }
            GetWindowThreadProcessId(window, out uint owner); if (owner != pid) return true;
            // The scan stops at the 17th matching window, after 16 have been recorded.
            if (windows.Count == MaxWindows) { truncated = true; return false; }
            var item = new JsonObject { ["visible"] = IsWindowVisible(window), ["minimized"] = IsIconic(window) };
            if (GetWindowRect(window, out var r)) {
                // The width and height are computed in long so that extreme coordinates cannot
                // overflow int.
                item["left"] = r.Left; item["top"] = r.Top; item["width"] = (long)r.Right - r.Left; item["height"] = (long)r.Bottom - r.Top;
                // MonitorFromRect with flag 0 returns zero when no monitor intersects the
                // rectangle. Empty rectangles never get this hint.
                item["offscreen_hint"] = r.Right > r.Left && r.Bottom > r.Top && MonitorFromRect(ref r, 0) == 0;
            } else item["rectangle_unknown"] = true;
            // A nonzero result leaves cloaked unset, and a missing dwmapi.dll is tolerated.
            try { if (DwmGetWindowAttribute(window, 14, out int cloaked, sizeof(int)) == 0) item["cloaked"] = cloaked != 0; } catch (DllNotFoundException) { }
            windows.Add(item);
            return true;
        }, 0);
        return new JsonObject { ["enum_completed"] = completed, ["truncated"] = truncated, ["items"] = windows };
    }
}
