/*
 * Checks that work done while the server is down survives on disk: with the server stopped, one
 * recording is queued for upload and one locally made transcript is queued for sending. The window
 * is then closed and the server restarted. A new window over the same data folder must show the
 * saved queue, and once signed in it must send both items and empty both queues.
 */
namespace SelroZo.DesktopRecorder.Tests;

public class OutageTests
{
    [Fact]
    public void WorkDoneWhileTheServerIsDownWaitsOnDiskAndGoesThroughAfterARestart()
    {
        string dataHome;
        using (var app = new App())
        {
            app.SignIn();
            dataHome = app.DataHome;
            Harness.StopServer();
            try
            {
                app.Record("Offline upload");
                app.WaitForText("_uploadQueueStatusLabel", "در صف آپلود: 1 ضبط منتظر است", 30);
                app.WaitForText("_statusLabel", "ارتباط با سرور برقرار نشد");

                app.Record("Offline local", local: true);
                app.WaitForText("_transcriptBox", "=== Offline local ===", 60);
                app.WaitForText("_transcriptSubmissionQueueStatusLabel", "در صف ارسال متن به سرور: 1 کلاس منتظر است", 30);
                // Sleeps 11 seconds with the server still down, then checks that the queued upload
                // still counts as exactly one.
                Thread.Sleep(11_000);
                Assert.Equal("در صف آپلود: 1 ضبط منتظر است", app.Text("_uploadQueueStatusLabel"));
            }
            finally
            {
                // Restarted in finally so later tests have a server even if this one fails.
                Harness.StartServer();
            }
        }

        // The program starts again with the same queues on disk; once signed in, the retry sends both.
        using var restarted = new App(dataHome);
        // Checked before sign-in, so this count can only come from the queue saved on disk.
        Assert.Equal("در صف آپلود: 1 ضبط منتظر است", restarted.Text("_uploadQueueStatusLabel"));
        restarted.SignIn();
        restarted.WaitForText("_transcriptBox", "(متن «Offline local»", 40);
        restarted.WaitForText("_transcriptBox", "«Offline upload»", 60);
        Assert.Equal("", restarted.Text("_uploadQueueStatusLabel"));
        Assert.Equal("", restarted.Text("_transcriptSubmissionQueueStatusLabel"));
    }
}
