/*
 * Tests local transcription through the window: a ticked recording must show its transcript and
 * report its text sent to the server; the server's force-local switch must show its banner and
 * handle an unticked recording locally until it is turned off; and a missing model file must
 * produce an error entry.
 */
namespace SelroZo.DesktopRecorder.Tests;

public class LocalTranscriptionTests
{
    [Fact]
    public void ATickedRecordingIsTranscribedLocallyAndItsTextSentToTheWebsite()
    {
        using var app = new App();
        app.SignIn();
        app.Record("Local one", local: true);

        app.WaitForText("_transcriptBox", "=== Local one ===", 60);
        app.WaitForText("_transcriptBox", "(متن «Local one» برای خلاصه/آزمون به سایت ارسال شد");
        // The title appearing in the server's output shows that the text actually reached the
        // server.
        Assert.Contains(Harness.ServerLog, line => line.Contains("\"Local one\""));
        // An empty label means no text is left waiting to be sent again.
        Assert.Equal("", app.Text("_transcriptSubmissionQueueStatusLabel"));
    }

    [Fact]
    public void TheGlobalSwitchShowsItsBannerAndSendsAnUntickedRecordingLocal()
    {
        using var app = new App();
        app.SignIn();
        Harness.Post("stub/force-local", "{\"enabled\": true, \"message\": \"سرویس ابری در دسترس نیست\"}");
        try
        {
            app.Record("Forced", local: false);
            Assert.True(app.IsVisible("_globalOfflineBanner"));
            Assert.Equal("⚠️ سرویس ابری در دسترس نیست", app.Text("_globalOfflineBanner"));
            app.WaitForText("_transcriptBox", "=== Forced ===", 60);
        }
        finally
        {
            // Turned off in finally because every later test shares the same server.
            Harness.Post("stub/force-local", "{\"enabled\": false}");
        }

        // Waits for the forced recording to finish, so the next recording runs with the switch
        // off.
        app.WaitForText("_transcriptBox", "(متن «Forced»");
        app.Record("Not forced");
        Harness.WaitUntil(() => !app.IsVisible("_globalOfflineBanner"), 5, "the banner stayed");
        app.WaitForText("_transcriptBox", "[متن آزمایشی سرور جایگزین] «Not forced»", 60);
    }

    [Fact]
    public void AMissingModelEndsInAnErrorEntry()
    {
        using var app = new App();
        app.SignIn();
        // The model is moved aside instead of deleted and moved back in finally, because later
        // tests reuse the same file.
        File.Move(Harness.ModelPath, Harness.ModelPath + ".away");
        try
        {
            app.Record("No model", local: true);
            app.WaitForText("_transcriptBox", "=== No model (خطا) ===", 30);
            Assert.Contains("فایل مدل Whisper پیدا نشد", app.Text("_transcriptBox"));
        }
        finally
        {
            File.Move(Harness.ModelPath + ".away", Harness.ModelPath);
        }
    }
}
