/*
 * Runs the launcher's main window, sending update, repair and play requests to an Engine and
 * showing their progress, results and errors. Engine raises Progress and Channel events, and the
 * handlers move them onto the UI thread through the Dispatcher to update the status text, notice
 * and progress bar. Update, repair and play all go through Execute, which disables Play, awaits
 * engine.Run, and then either shuts the application down, shows a finished state, or shows an
 * error code with retry and recovery options. Menu handlers copy diagnostic reports to the
 * clipboard or open pages and folders, and closing is cancelled while the engine reports DeepBusy
 * or Busy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ZENNEVIK.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared by every handler; its Busy, DeepBusy and CanPlay flags are read at several points to
    /// gate buttons and closing.
    /// </summary>
    private readonly Engine engine;
    internal const string RegistrationPage = "https://portal.example/register/";
    /// <summary>
    /// Builds an Engine from a null argument and forwards it; with the default autoStart an update
    /// runs as soon as the window loads.
    /// </summary>
    public MainWindow(bool autoStart = true)
        : this(new Engine(null), autoStart)
    {
    }

    /// <summary>
    /// Accepts a caller-supplied Engine; with autoStart false nothing runs until a control is used.
    /// </summary>
    internal MainWindow(Engine engine, bool autoStart)
    {
        this.engine = engine;
        InitializeComponent();
        // Keep the complete window visible on low-resolution or scaled displays.
        Width = Math.Min(Width, SystemParameters.WorkArea.Width - 24);
        // Example: a 1000-pixel-wide work area and a 1200-pixel Width give a Width of 976, leaving
        // a 24-pixel margin.
        Height = Math.Min(Height, SystemParameters.WorkArea.Height - 24);
        // WPF gives MinWidth and MinHeight precedence over Width and Height, so an unclamped
        // minimum would push the window back past the work area.
        MinWidth = Math.Min(MinWidth, Width);
        MinHeight = Math.Min(MinHeight, Height);

        // Dispatcher.Invoke blocks the raising thread until the controls are updated, so UI
        // elements are touched only on the UI thread.
        engine.Progress += (text, indeterminate) => Dispatcher.Invoke(() =>
        {
            StateDetail.Text = text;
            Bar.IsIndeterminate = indeterminate;
        });
        engine.Channel += channel => Dispatcher.Invoke(() =>
        {
            // A missing or null notice falls back to the built-in welcome text.
            Notice.Text = (string?)channel["notice"]
                ?? "歡迎加入 ELREFEN RO。請依封測公告進行冒險，遇到問題可使用設定選單回報。";
            // Any status other than the three known values, including a missing one, maps to the
            // "no live announcement" text.
            ServerStatus.Text = (string?)channel["server_status"] switch
            {
                "maintenance" => "伺服器狀態：維護中",
                "online" => "伺服器狀態：正常開放",
                "offline" => "伺服器狀態：暫停開放",
                _ => "伺服器狀態：未提供即時公告"
            };
        });
        if (autoStart) Loaded += async (_, _) => await Execute("update");
    }

    /// <summary>
    /// Hides Retry and RecoveryHelp before running, so error controls from an earlier attempt do
    /// not stay on screen during a new one.
    /// </summary>
    internal async Task Execute(string action)
    {
        // Prevent running the same guarded update twice from the two controls.
        Play.IsEnabled = false;
        Retry.Visibility = Visibility.Collapsed;
        RecoveryHelp.Visibility = Visibility.Collapsed;
        StateTitle.Text = action == "play" ? "正在啟動遊戲" : "正在準備遊戲";
        try
        {
            var result = await engine.Run(action);
            // A launcher_restart status closes the application at once and skips all result
            // display.
            if ((string?)result["status"] == "launcher_restart")
            {
                Application.Current.Shutdown();
                return;
            }
            // For play, CloseAfterLaunch either returns true or throws, so a play result without a
            // reported launch reaches the catch block below.
            if (CloseAfterLaunch(action, result))
            {
                Application.Current.Shutdown();
                return;
            }
            Version.Text = "遊戲版本：" + result["version"];
            StateTitle.Text = action == "play" ? "遊戲已啟動" : "遊戲已準備完成";
            StateDetail.Text = action == "play"
                ? "請在遊戲視窗登入。要更新時，請先正常退出遊戲。"
                : "版本已確認，可以開始遊戲。";
            // Replaces the finished headline that was just set when the server is not open yet.
            if (!engine.CanPlay && action != "play")
            {
                // Files are ready even during the pre-open maintenance window.
                // Changing the headline avoids implying the update failed and
                // makes the disabled Play button understandable.
                StateTitle.Text = "檔案已準備，等待伺服器開放";
                StateDetail.Text = "請依伺服器公告稍後再開始遊戲。";
            }
            // A missing downloaded_files gives null, and null > 0 is false, so the footer reports
            // that no download was needed.
            Footer.Text = (int?)result["downloaded_files"] > 0 ? "已完成更新" : "目前版本無需下載";
            Bar.IsIndeterminate = false;
            Bar.Value = 100;
            // Play becomes enabled only when the engine reports CanPlay.
            Play.IsEnabled = engine.CanPlay && action != "play";
            if (action == "play") Retry.Visibility = Visibility.Visible;
        }
        catch (Exception error)
        {
            // Every failure, including the one thrown by CloseAfterLaunch, ends here with zeroed
            // progress and Retry shown.
            StateTitle.Text = action == "repair" ? "修復未完成" : "暫時無法準備遊戲";
            StateDetail.Text = Engine.Explain(error);
            Footer.Text = "錯誤碼：" + Diagnostics.Code(error) + " · 設定 → 問題回報可複製診斷";
            Bar.IsIndeterminate = false;
            Bar.Value = 0;
            Retry.Visibility = Visibility.Visible;
            // The full-package recovery button appears only when Engine.MissingRepairSource
            // recognises the error.
            RecoveryHelp.Visibility = Engine.MissingRepairSource(error) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// For a play action, returns true only after the game process has reported
    /// its process id; otherwise an immediate exit would look like a successful launch.
    /// Other actions return false.
    /// </summary>
    internal static bool CloseAfterLaunch(string action, System.Text.Json.Nodes.JsonNode result)
    {
        if (action != "play") return false;
        var status = (string?)result["status"];
        // Example: status committed with process_id 4120 returns true, while up_to_date with
        // process_id 0 or no process_id throws, because null and 0 both match "is not > 0".
        if ((status != "up_to_date" && status != "committed") ||
            (int?)result["process_id"] is not > 0)
        {
            throw new IOException("WORKER");
        }
        return true;
    }

    /// <summary>
    /// The async void handlers rely on Execute catching its own exceptions.
    /// </summary>
    private async void Check(object sender, RoutedEventArgs e) => await Execute("update");
    private async void StartGame(object sender, RoutedEventArgs e) => await Execute("play");
    // Opens only the public registration address; no account data is handled.
    internal static ProcessStartInfo RegistrationStartInfo()
        => new(RegistrationPage) { UseShellExecute = true };
    /// <summary>
    /// If Process.Start throws, the registration address is shown as text instead.
    /// </summary>
    private void Register(object sender, RoutedEventArgs e)
    {
        try { Process.Start(RegistrationStartInfo()); }
        catch
        {
            MessageBox.Show(this, "無法開啟瀏覽器。請前往 https://portal.example/register/ 註冊帳號。", "註冊帳號");
        }
    }

    private async void Repair(object sender, RoutedEventArgs e) => await Execute("repair");

    private void FullPackageHelp(object sender, RoutedEventArgs e)
    {
        // Match the connection recovery behavior: open the canonical help page,
        // with a text fallback only when the browser cannot be launched.
        try
        {
            Process.Start(new ProcessStartInfo("https://portal.example/download/")
            {
                UseShellExecute = true
            });
        }
        catch
        {
            MessageBox.Show(
                this,
                "無法開啟瀏覽器。請前往 https://portal.example/download/ 閱讀正式完整包復原說明；若尚未開放，請使用「設定 → 問題回報」。",
                "完整包復原說明");
        }
    }

    private void SettingsMenu(object sender, RoutedEventArgs e)
    {
        // A menu is safer than opening unrelated folders/tools by default.
        var button = (Button)sender;
        // Setting PlacementTarget before IsOpen anchors the menu to the button, so it opens on a
        // normal click and not only on a right-click.
        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.IsOpen = true;
    }

    private void GameSettings(object sender, RoutedEventArgs e)
    {
        try { engine.Settings(); }
        catch (Exception error) { MessageBox.Show(this, Engine.Explain(error), "遊戲設定"); }
    }

    private void Screenshots(object sender, RoutedEventArgs e)
    {
        try
        {
            // Creating the folder first lets the shell open it even when it does not exist yet;
            // any failure is shown through Engine.Explain.
            var path = Trust.Safe(engine.Client, "ScreenShot");
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception error) { MessageBox.Show(this, Engine.Explain(error), "截圖資料夾"); }
    }

    private async void Report(object sender, RoutedEventArgs e)
    {
        try
        {
            // A failure in either CaptureReport or the clipboard write shows the same message.
            Clipboard.SetText(await engine.CaptureReport());
            MessageBox.Show(this,
                "已複製版本、錯誤碼及處理階段，內容不含帳號或個人檔案路徑。請連同重現步驟及截圖傳給 ELREFEN RO 客服；請勿附上密碼。",
                "問題回報");
        }
        catch
        {
            MessageBox.Show(this, "剪貼簿暫時被其他程式使用，請稍後再按「問題回報」。畫面上的錯誤碼也可直接提供客服。",
                "問題回報");
        }
    }

    private void LastPlayReport(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(engine.LastPlayReport());
            MessageBox.Show(this,
                "已複製上次按「開始遊戲」的記錄，包含啟動時間、版本及有限程序／視窗觀察。沒有視窗不等於崩潰，請連同實際情況交給客服；請勿附上密碼。",
                "回報上次遊戲啟動");
        }
        catch
        {
            MessageBox.Show(this, "剪貼簿暫時無法使用，請稍後再試。", "回報上次遊戲啟動");
        }
    }

    private async void AdvancedPlayReport(object sender, RoutedEventArgs e)
    {
        // Synchronous process/security checks remain off the UI thread.
        // Menus can close after raising this event, so capture the sender first.
        var item = sender as MenuItem;
        // The item stays disabled until the finally block, which blocks repeated clicks while the
        // report is gathered.
        if (item is not null) item.IsEnabled = false;
        try
        {
            Clipboard.SetText(await engine.AdvancedPlayReport());
            MessageBox.Show(this,
                "已複製進階診斷；沒有自動上傳。請交給客服並保留上次啟動記錄。無法取得的資料會標示未收集；等待狀態與沒有視窗都不等於已找出原因。",
                "進階啟動診斷");
        }
        catch
        {
            MessageBox.Show(this,
                "暫時無法收集或複製。請先等啟動器檢查完成，再試一次；不用重新開始遊戲。",
                "進階啟動診斷");
        }
        finally
        {
            if (item is not null) item.IsEnabled = true;
        }
    }

    private async void DeepPlayReport(object sender, RoutedEventArgs e)
    {
        // A previous capture may still be releasing memory; a second gate
        // would add unnecessary pressure while the user is already waiting.
        if (engine.Busy || engine.DeepBusy)
        {
            MessageBox.Show(this, "請等目前工作完成；不用再次開始遊戲。", "深度診斷");
            return;
        }
        // If consent is declined, the method returns before any controls change.
        if (!DeepConsent.Ask(this)) return;
        var item = sender as MenuItem;
        // Saving the Play state lets the finally block put it back as it was rather than simply
        // enabling it.
        bool wasEnabled = Play.IsEnabled;
        if (item is not null) item.IsEnabled = false;
        Play.IsEnabled = false;
        StateDetail.Text = "正在儲存本機診斷快照，請稍候；不會上傳或重啟遊戲。";
        try
        {
            var result = await engine.DeepPlayReport();
            DeepConsent.Show(this, result);
        }
        catch
        {
            MessageBox.Show(this, "暫時無法完成收集。沒有上傳或重新啟動遊戲；請將上次啟動記錄交給客服。",
                "深度診斷");
        }
        finally
        {
            if (item is not null) item.IsEnabled = true;
            Play.IsEnabled = wasEnabled;
            StateDetail.Text = "診斷工作已結束，沒有自動上傳資料。";
        }
    }

    /// <summary>
    /// DeepBusy is checked first, so its message wins when both flags are set.
    /// </summary>
    private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (engine.DeepBusy)
        {
            e.Cancel = true;
            StateDetail.Text = "正在釋放診斷快照，請等待完成後再關閉。";
        }
        else if (engine.Busy)
        {
            e.Cancel = true;
            StateDetail.Text = "正在檢查或套用更新，請等待完成後再關閉。";
        }
    }
}
