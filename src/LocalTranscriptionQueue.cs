namespace SelroZo.DesktopRecorder;

/// <summary>16 kHz recordings waiting for Whisper on this computer; each leaves the queue once it is done or has failed.</summary>
public class LocalTranscriptionQueue : DiskBackedQueue<LocalTranscriptionQueue.Item>
{
    private readonly LocalTranscriber _transcriber;

    public LocalTranscriptionQueue(LocalTranscriber transcriber) : base("local-transcription-queue")
    {
        _transcriber = transcriber;
    }

    public event Action<string, IReadOnlyList<TranscriptSegment>>? ItemCompleted;

    public event Action<string, string>? ItemFailed;

    public void Enqueue(string wavPath, string title) => Add(new Item { WavPath = wavPath, Title = title });

    protected override async Task HandleAsync(Item item)
    {
        ReportStatus($"در حال رونویسی محلی «{item.Title}»...");
        try
        {
            var segments = await _transcriber.TranscribeAsync(item.WavPath);
            ReportStatus($"رونویسی محلی «{item.Title}» تمام شد.");
            ItemCompleted?.Invoke(item.Title, segments);
        }
        catch (Exception ex)
        {
            ReportStatus($"رونویسی محلی «{item.Title}» با خطا متوقف شد.");
            ItemFailed?.Invoke(item.Title, ex.Message);
        }

        try { File.Delete(item.WavPath); } catch { }
    }

    public class Item
    {
        public string WavPath { get; set; } = "";
        public string Title { get; set; } = "";
    }
}
