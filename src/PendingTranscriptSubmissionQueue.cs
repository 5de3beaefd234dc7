namespace SelroZo.DesktopRecorder;

/// <summary>Local transcripts waiting to be sent to the website; each stays on disk until the POST succeeds.</summary>
public class PendingTranscriptSubmissionQueue : DiskBackedQueue<PendingTranscriptSubmissionQueue.Item>
{
    private readonly ApiClient _api;

    public PendingTranscriptSubmissionQueue(ApiClient api) : base("transcript-submission-queue")
    {
        _api = api;
    }

    /// <summary>Raised with the title and the id the website gave the transcript.</summary>
    public event Action<string, int>? ItemSubmitted;

    public void Enqueue(string title, IReadOnlyList<TranscriptSegment> segments) =>
        Add(new Item { Title = title, Segments = segments.ToList() });

    protected override async Task HandleAsync(Item item)
    {
        ReportStatus($"در حال ارسال متن «{item.Title}» به سایت...");
        var result = await _api.SubmitTranscriptAsync(item.Title, item.Segments);
        if (!result.Success)
        {
            throw new InvalidOperationException($"ارسال متن «{item.Title}» انجام نشد و بعداً دوباره تلاش می‌شود: {result.Error}");
        }

        ReportStatus($"متن «{item.Title}» به سایت ارسال شد.");
        ItemSubmitted?.Invoke(item.Title, result.Body?.GetProperty("id").GetInt32() ?? 0);
    }

    public class Item
    {
        public string Title { get; set; } = "";
        public List<TranscriptSegment> Segments { get; set; } = new();
    }
}
