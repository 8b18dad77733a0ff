using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32.SafeHandles;

namespace ZENNEVIK.Launcher;

/// <summary>
/// Builds the deep startup diagnostic: after consent, and only for an attempt bound to a verified
/// release, writes up to two minimal dumps of that exact game process to a local folder.
/// </summary>
internal static class DeepStartup
{
    internal sealed record Result(JsonObject Summary, string? Folder);

    // MiniDumpWriteDump reads the target's memory, so it needs query information and VM read on
    // top of synchronize.
    private const uint PROCESS_QUERY_INFORMATION = 0x400, PROCESS_VM_READ = 0x10, SYNCHRONIZE = 0x100000;
    private const int MiniDumpNormal = 0;
    [DllImport("dbghelp.dll", SetLastError = true)] private static extern bool MiniDumpWriteDump(SafeProcessHandle process, int processId, SafeFileHandle file, int type, nint exception, nint userStream, nint callback);

    internal static Result Capture(string launcherRoot, string client, JsonObject original, JsonNode? trustedChannel, string? gamePin, bool consented, int intervalMs, JsonObject? trustedLauncher)
    {
        var attempt = PlayHistory.Sanitize(original);
        var summary = new JsonObject
        {
            ["schema"] = 1, ["kind"] = "deep_startup171", ["diagnostic_id"] = Guid.NewGuid().ToString("N"), ["utc"] = DateTimeOffset.UtcNow.ToString("O"),
            ["root_cause"] = "unknown", ["gameplay_verified"] = false, ["status"] = "not_collected"
        };
        // Nothing is opened or written without consent or for an attempt that no verified
        // release vouches for; only the attempt id is echoed.
        if (!consented || !AdvancedStartup.Trusted(attempt, trustedChannel!, gamePin!, trustedLauncher))
        {
            summary["reason"] = consented ? "attempt_not_bound_to_verified_release" : "consent_not_given";
            summary["attempt_id"] = attempt["attempt_id"]?.DeepClone();
            return new Result(summary, null);
        }
        summary["last_attempt"] = attempt;
        var pid = (int)attempt["pid"]!; var creation = (long)attempt["creation_filetime"]!;
        string? folder = null;
        var dumps = new JsonArray();
        try
        {
            using var target = StartupObservation.OpenExactAttempt(client, pid, creation, out var openStatus, out var openError, PROCESS_QUERY_INFORMATION | PROCESS_VM_READ | SYNCHRONIZE);
            summary["status"] = openStatus; summary["winerror"] = openError;
            if (target is null) return new Result(summary, null);
            var exe = Trust.Safe(client, "ELREFEN RO.exe");
            // As in the advanced report, a swapped game file is reported as a mismatch and not
            // dumped; files over 64 MiB are refused.
            if (new FileInfo(exe).Length > 64 * 1048576L) throw new InvalidDataException();
            using (var stream = File.OpenRead(exe))
                if (Convert.ToHexStringLower(SHA256.HashData(stream)) != gamePin)
                {
                    summary["status"] = "identity_mismatch"; summary["reason"] = "game_file_hash_changed"; return new Result(summary, null);
                }
            summary["status"] = "not_collected";
            for (int i = 0; i < 2; i++)
            {
                if (i > 0) Thread.Sleep(intervalMs);
                if (target.Exited) { summary["status"] = "process_gone"; break; }
                folder ??= Directory.CreateDirectory(Trust.Safe(launcherRoot, ".zennevik-launcher/diagnostics/deep171/" + (string)summary["diagnostic_id"]!)).FullName;
                var name = $"startup-{i + 1}.dmp"; var path = Trust.Safe(folder, name);
                bool written; int error;
                using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                {
                    written = MiniDumpWriteDump(target.NativeHandle, pid, file.SafeFileHandle, MiniDumpNormal, 0, 0, 0);
                    error = written ? 0 : Marshal.GetLastWin32Error();
                }
                // A failed write leaves no partial dump behind; its Win32 error is recorded.
                if (!written) { File.Delete(path); dumps.Add(new JsonObject { ["file"] = name, ["status"] = "failed", ["winerror"] = error }); break; }
                dumps.Add(new JsonObject { ["file"] = name, ["status"] = "written", ["bytes"] = new FileInfo(path).Length });
                if (i == 1) summary["status"] = "collected";
            }
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException or Win32Exception)
        {
            summary["status"] = "not_collected"; summary["reason"] = error is UnauthorizedAccessException ? "access_denied" : "process_query_unavailable";
        }
        summary["dumps"] = dumps;
        // The folder is handed back only when a dump was written there.
        bool any = dumps.Any(d => (string?)d!["status"] == "written");
        if (!any && folder is not null) try { Directory.Delete(folder); } catch (IOException) { }
        return new Result(summary, any ? folder : null);
    }

    /// <summary>
    /// The heading says in Chinese that the summary stays local, nothing is uploaded, and the .dmp
    /// files are not included.
    /// </summary>
    internal static string Share(JsonObject summary) => "ELREFEN RO 深度啟動診斷摘要（只存本機；沒有自動上傳；不含 .dmp 檔案）\n" + summary.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
}
