using System.Configuration;
using Whisper.net;

namespace SelroZo.DesktopRecorder;

/// <summary>One piece of a transcript, with its start and end in seconds.</summary>
public class TranscriptSegment
{
    public double Start { get; set; }
    public double End { get; set; }
    public string Text { get; set; } = "";
}

/// <summary>Transcribes a 16 kHz mono WAV in Persian with Whisper on this computer.</summary>
public class LocalTranscriber
{
    public async Task<IReadOnlyList<TranscriptSegment>> TranscribeAsync(string wavPath)
    {
        var modelPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["WhisperModelPath"] ?? "models/ggml-model.bin");
        if (!File.Exists(modelPath))
        {
            throw new FileNotFoundException("فایل مدل Whisper پیدا نشد: " + modelPath);
        }

        using var factory = WhisperFactory.FromPath(modelPath);
        using var processor = factory.CreateBuilder().WithLanguage("fa").Build();
        using var audio = File.OpenRead(wavPath);
        var segments = new List<TranscriptSegment>();
        await foreach (var segment in processor.ProcessAsync(audio))
        {
            segments.Add(new TranscriptSegment { Start = segment.Start.TotalSeconds, End = segment.End.TotalSeconds, Text = segment.Text });
        }

        return segments;
    }
}
