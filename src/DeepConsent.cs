/*
 * Builds the two modal dialogs for the deep startup diagnosis. Ask shows the consent text and
 * reports whether the user chose to collect. Show turns a DeepStartup.Result into a status
 * message, a button that copies the DeepStartup.Share summary, an optional button that opens the
 * result folder, and a close button. Both dialogs use the same Dialog and Text helpers for sizing
 * and text layout.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace ZENNEVIK.Launcher;

// Consent and result dialogs for the deep startup diagnosis.
static class DeepConsent
{
    /// <summary>
    /// The window is at most 590×440 but shrinks to the work area minus 32 px, so it fits small
    /// screens; the ScrollViewer keeps long text reachable.
    /// </summary>
    static Window Dialog(Window owner, string title, StackPanel content) => new()
    {
        Owner = owner, Title = title,
        Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        Width = Math.Min(590, SystemParameters.WorkArea.Width - 32), Height = Math.Min(440, SystemParameters.WorkArea.Height - 32),
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner, FontFamily = owner.FontFamily,
        FontSize = 15, ResizeMode = ResizeMode.CanResize
    };
    /// <summary>
    /// The 18 px bottom margin separates each text block from the button below it.
    /// </summary>
    static TextBlock Text(string text) => new() { Text = text, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 18) };
    internal static bool Ask(Window owner)
    {
        var content = new StackPanel { Margin = new Thickness(24) };
        content.Children.Add(Text("只針對上次已核對的遊戲程序，最多收集兩份最小堆疊檔（MiniDumpNormal）。\n\n檔案包含執行緒暫存器、堆疊與模組，可能含少量記憶體內容及個人檔案路徑，不能保證零敏感資訊。只存本機，不自動上傳；請勿公開貼到Bug表、Discord或掃毒網站。如客服需要，請自行私下分享。\n\n收集快照可能短暫影響效能，不會重新啟動或結束遊戲；程序已退出時無法補取。"));
        var dialog = Dialog(owner, "深度啟動診斷：儲存前請確認", content);
        var collect = new Button { Content = "收集並儲存到本機", Padding = new Thickness(16, 10, 16, 10), Margin = new Thickness(0, 0, 0, 10) };
        // Setting DialogResult closes the modal window, and ShowDialog then returns true.
        collect.Click += (_, _) => { dialog.DialogResult = true; }; content.Children.Add(collect);
        // Cancel is also the default button, so Enter, Esc and closing the window all decline;
        // only a click on collect gives consent.
        var cancel = new Button { Content = "取消", IsCancel = true, IsDefault = true, Padding = new Thickness(16, 8, 16, 8) };
        content.Children.Add(cancel);
        // ShowDialog returns false or null for every exit except the collect button.
        return dialog.ShowDialog() == true;
    }
    internal static void Show(Window owner, DeepStartup.Result result)
    {
        var content = new StackPanel { Margin = new Thickness(24) };
        // A missing or unrecognised status falls to the last case, the general message about
        // incomplete collection.
        var note = (string?)result.Summary["status"] switch {
            "collected" => "已儲存兩份本機堆疊檔。沒有自動上傳；這是診斷資料，尚未確認故障原因。",
            "process_gone" => "上次遊戲程序已退出，無法補取堆疊；沒有重新啟動遊戲。",
            "identity_mismatch" => "程序與上次啟動記錄不符，已停止收集。",
            _ => "未能完整收集。可能是權限、系統支援、空間不足或程序已退出；請先複製安全摘要交給客服。不用再次開始遊戲。"
        };
        content.Children.Add(Text(note + "\n\n原始 .dmp 可能含少量記憶體與個人路徑，只可自行私下交給客服；請勿公開上傳。"));
        var dialog = Dialog(owner, "深度診斷結果", content);
        var copy = new Button { Content = "複製安全摘要", Padding = new Thickness(14, 9, 14, 9), Margin = new Thickness(0, 0, 0, 10) };
        // A clipboard failure is shown on the button label itself rather than in a separate
        // message box.
        copy.Click += (_, _) => { try { System.Windows.Clipboard.SetText(DeepStartup.Share(result.Summary)); copy.Content = "已複製安全摘要"; } catch { copy.Content = "剪貼簿暫時無法使用，請稍後再試"; } };
        content.Children.Add(copy);
        // The folder button appears only when the result names a folder.
        if (result.Folder != null)
        {
            var open = new Button { Content = "開啟本機診斷資料夾", Padding = new Thickness(14, 9, 14, 9), Margin = new Thickness(0, 0, 0, 10) };
            // UseShellExecute makes the shell open the folder path; if that fails, a message box
            // owned by this dialog is shown.
            open.Click += (_, _) => { try { Process.Start(new ProcessStartInfo(result.Folder) { UseShellExecute = true }); } catch { System.Windows.MessageBox.Show(dialog, "暫時無法開啟資料夾，請稍後再試。", "本機診斷"); } };
            content.Children.Add(open);
        }
        // This button needs no handler, because IsCancel closes the dialog when it is clicked.
        content.Children.Add(new Button { Content = "關閉", IsCancel = true, IsDefault = true, Padding = new Thickness(14, 9, 14, 9) });
        dialog.ShowDialog();
    }
}
