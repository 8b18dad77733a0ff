/*
 * Checks that Diagnostics.Code maps each exception to its L-code and that Engine.Explain returns
 * user text containing a known phrase and ending with the error-code label followed by that code.
 * The same exception type can map to different codes depending on its message, and different types
 * can share one code, as L104 does.
 */
using System.Net.Http;

namespace ZENNEVIK.Launcher.Tests;

public class ErrorCodeTests
{
    [Fact]
    public void ErrorsMapToTheirCodeAndExplanation()
    {
        // Each case: the error, its code, and a piece of the text MainWindow shows for it. The
        // order of the rules matters, so several messages carry more than one marker.
        (Exception Error, string Code, string Text)[] cases =
        [
            (new IOException("Close all matching game EXE processes"), "L101", "目前有遊戲正在執行"),
            (new IOException("BUSY"), "L102", "檔案正被另一個程序使用"),
            (new IOException("Insufficient space"), "L103", "磁碟空間不足"),
            (new UnauthorizedAccessException("SIGNATURE"), "L104", "無法存取遊戲資料夾"),
            (new Diagnostics.WorkerFailure("denied", "PermissionError", 1), "L104", "無法存取遊戲資料夾"),
            (new IOException("REPAIR_SOURCE_MISSING baseline"), "L201", "修復未完成"),
            (new InvalidDataException("Release changes fixed client/server compatibility"), "L203", "與目前伺服器配對不符"),
            (new InvalidDataException("Channel downgrade refused"), "L204", "未能完成檢查或更新"),
            (new InvalidDataException("SIGNATURE"), "L301", "版本清單無法驗證"),
            (new IOException("Downloaded checksum mismatch"), "L302", "下載檔案未通過校驗"),
            (new InvalidDataException("BOOTSTRAP"), "L303", "啟動器檔案不完整"),
            (new FileNotFoundException("gone"), "L304", "缺少遊戲或啟動器檔案"),
            (new InvalidDataException("MAINTENANCE"), "L401", "伺服器維護中"),
            (new HttpRequestException("refused"), "L501", "暫時無法連接更新服務"),
            (new TaskCanceledException(), "L502", "連接更新服務逾時"),
            (new Trust.DownloadFailure(new Uri("https://localhost/x"), 3, 10, 503, new IOException()), "L503", "下載途中連線中斷"),
            (new InvalidOperationException("other"), "L900", "未能完成檢查或更新"),
        ];
        foreach (var (error, code, text) in cases)
        {
            // IOException and InvalidDataException each appear under several codes here, so the
            // message text selects the code. TaskCanceledException gets L502, separate from
            // HttpRequestException's L501, and a DownloadFailure with a 503 status and an inner
            // IOException gets L503.
            Assert.Equal(code, Diagnostics.Code(error));
            string explained = Engine.Explain(error);
            Assert.Contains(text, explained);
            Assert.EndsWith("錯誤碼：" + code, explained);
        }
        // Index 5 is the REPAIR_SOURCE_MISSING case, the one that Engine.MissingRepairSource is
        // expected to recognize.
        Assert.True(Engine.MissingRepairSource(cases[5].Error));
    }
}
