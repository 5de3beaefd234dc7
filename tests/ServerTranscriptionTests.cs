/*
 * Tests the server path. A normal recording must be compressed, uploaded and its transcript shown.
 * ChunkedUploader must split a 1,200,000-byte file into three chunks that the server rebuilds. A
 * session declared as 100 bytes but sent 10 must show the server's error. A WAV that cannot be
 * converted must not be deleted. Private Form1 methods are called through reflection where no
 * button reaches them.
 */
using System.Reflection;

namespace SelroZo.DesktopRecorder.Tests;

public class ServerTranscriptionTests
{
    [Fact]
    public void ARecordingIsCompressedUploadedAndItsServerTranscriptFillsTheBox()
    {
        using var app = new App();
        app.SignIn();
        // Empty title, so the transcript check below expects a name the program builds from
        // today's date.
        var level = app.Record("");

        Assert.InRange(level, 50, 100);
        app.WaitForText("_transcriptBox", "[متن آزمایشی سرور جایگزین] «کلاس " + DateTime.Now.ToString("yyyy-MM-dd"), 60);
        Assert.Equal("رونویسی کامل شد.", app.Text("_statusLabel"));
        Assert.Equal("", app.Text("_uploadQueueStatusLabel"));
        // Two seconds of 48 kHz stereo at 64 kbps is some 16 KB of AAC, not the 768 KB of float WAV.
        var transcript = app.Text("_transcriptBox");
        // Takes the text after the first » and parses its second space-separated token; for a tail
        // of " 16000 ..." the first token is empty and the second is 16000.
        var bytes = int.Parse(transcript.Split('»')[1].Split(' ')[1]);
        Assert.InRange(bytes, 4_000, 40_000);
    }

    [Fact]
    public void AFileIsSentInChunksAndReassembledWhole()
    {
        using var app = new App();
        app.SignIn();
        var file = Path.GetTempFileName();
        // Each byte is i*7 wrapped at 256, so the content varies from chunk to chunk.
        File.WriteAllBytes(file, Enumerable.Range(0, 1_200_000).Select(i => (byte)(i * 7)).ToArray());
        var progress = new List<string>();

        var sessionId = new ChunkedUploader(app.Field<ApiClient>("_api")).UploadAsync(file, "chunks", (done, total) => progress.Add($"{done}/{total}")).Result;

        // Expects one callback per chunk, in order, each giving chunks done and the total.
        Assert.Equal(new[] { "1/3", "2/3", "3/3" }, progress);
        Harness.WaitUntil(() => Status(app, sessionId).Contains("Completed"), 30, "the session never completed");
        Assert.Contains("1200000 بایت در 3 قطعه", Status(app, sessionId));
    }

    [Fact]
    public void AServerSideFailureShowsItsError()
    {
        using var app = new App();
        app.SignIn();
        var api = app.Field<ApiClient>("_api");
        // Declares a 100-byte file in one chunk but sends only 10 bytes, so completing the session
        // leaves a size mismatch for the server to report.
        var sessionId = api.CreateRecordingAsync("short", "short.m4a", 100, 1).Result.Body!.Value.GetProperty("sessionId").GetInt32();
        Assert.True(api.UploadChunkAsync(sessionId, 0, new byte[10], 10).Result.Success);
        Assert.True(api.CompleteRecordingAsync(sessionId).Result.Success);

        // PollStatusAsync is private, so it is invoked by reflection and given up to 10 seconds;
        // its outcome is then read from the status label.
        var poll = typeof(Form1).GetMethod("PollStatusAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        ((Task)poll.Invoke(app.Form, new object[] { sessionId })).Wait(10_000);

        app.WaitForText("_statusLabel", "رونویسی با خطا متوقف شد: حجم دریافتی (10 بایت");
    }

    [Fact]
    public void ARecordingThatCannotBeConvertedStaysOnDisk()
    {
        using var app = new App();
        foreach (var handOff in new[] { "CompressAndUploadRecordingAsync", "HandOffToLocalQueueAsync" })
        {
            // An empty temporary file is not valid audio, so conversion fails in each hand-off.
            var wav = Path.GetTempFileName();
            var method = typeof(Form1).GetMethod(handOff, BindingFlags.NonPublic | BindingFlags.Instance)!;
            ((Task)method.Invoke(app.Form, new object[] { wav, "unreadable" })).Wait(10_000);

            Assert.True(File.Exists(wav), handOff + " deleted the only copy of the recording");
        }
    }

    /// <summary>
    /// Returns the raw JSON body of the session's status.
    /// </summary>
    private static string Status(App app, int sessionId) =>
        app.Field<ApiClient>("_api").GetStatusAsync(sessionId).Result.Body!.Value.GetRawText();
}
