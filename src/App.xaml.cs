/*
 * Handles launcher startup by choosing one path from the command-line arguments. Two arguments led
 * by PlayHistory.ObserverSwitch run the play-history observer and exit. Any other arguments hand
 * over to LauncherUpdate and exit. With no arguments, a pending update starts the recovery helper
 * and exits. Otherwise a per-folder named mutex allows one launcher per install directory before
 * the main window opens. Failures go through Failure, which saves a diagnostic report and can copy
 * a shareable version.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZENNEVIK.Launcher;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Held from creation until OnExit; it stays null on every path that exits before the mutex is
    /// created.
    /// </summary>
    System.Threading.Mutex gate;
    /// <summary>
    /// Each branch ends with Shutdown and return so that no later branch runs after an awaited
    /// step.
    /// </summary>
    protected override async void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        // Keep diagnosis away from the single-launcher mutex and from an observed game process.
        if (e.Args.Length == 2 && e.Args[0] == PlayHistory.ObserverSwitch)
        {
            try
            {
                // The config comes from the embedded resource; a missing resource or bad JSON
                // falls into the empty catch, and the observer simply exits.
                using var resource = typeof(App).Assembly.GetManifestResourceStream("launcher-config.json"); var config = System.Text.Json.Nodes.JsonNode.Parse(resource!)!;
                var launcher = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
                // With the "game-subdir" layout the game lives in a Game folder under the launcher
                // directory; any other layout uses the launcher directory itself.
                var root = LauncherUpdate.Layout(config) == "game-subdir" ? Trust.Safe(launcher, "Game") : launcher;
                await PlayHistory.Observe(launcher, root, e.Args[1], (string)config["version"]!);
            }
            catch {}
            Shutdown(); return;
        }
        if (e.Args.Length > 0)
        {
            try { await LauncherUpdate.Handover(e.Args); }
            catch (Exception error) { Failure(error, "啟動器更新未完成", "recover"); }
            Shutdown(); return;
        }
        // If an update is pending, recover before the launcher window can open.
        if (LauncherUpdate.Pending(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)))
        {
            try { LauncherUpdate.StartHelper(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), "recover", ""); }
            catch (Exception error) { Failure(error, "啟動器復原", "recover"); }
            Shutdown(); return;
        }
        // The key is Trust.Hex of the upper-cased base directory, so copies in different folders
        // get separate mutexes while case variants of one path share one.
        var slot = Trust.Hex(System.Text.Encoding.UTF8.GetBytes(AppContext.BaseDirectory.ToUpperInvariant()));
        // The mutex is requested as owned; created is false when another process in this session
        // already holds the name.
        gate = new System.Threading.Mutex(true, "Local\\ZENNEVIK.Launcher." + slot, out var created);
        if (!created)
        {
            System.Windows.MessageBox.Show("啟動器已開啟，請使用原有視窗。", "ELREFEN RO"); Shutdown(); return;
        }
        try { new MainWindow(true).Show(); }
        catch (Exception error)
        {
            Failure(error, "ELREFEN RO", "startup"); Shutdown();
        }
    }
    static void Failure(Exception error, string title, string action)
    {
        var report = Diagnostics.Create(action, "bootstrap", error: error);
        Diagnostics.Save(AppContext.BaseDirectory, report, error);
        if (System.Windows.MessageBox.Show(Engine.Explain(error) + "\n追蹤編號：" + report["report_id"] +
            "\n\n是否複製不含帳號及個人路徑的診斷，供客服排查？", title,
            System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.Yes)
        {
            try { System.Windows.Clipboard.SetText(Diagnostics.Share(report, error)); }
            catch { System.Windows.MessageBox.Show("剪貼簿暫時無法使用，請先記下畫面上的錯誤碼及追蹤編號。", title); }
        }
    }
    /// <summary>
    /// Releases the single-instance mutex so a new launcher in this folder can start.
    /// </summary>
    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        gate?.Dispose();
        base.OnExit(e);
    }
}
