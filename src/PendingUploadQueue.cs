namespace SelroZo.DesktopRecorder;

/// <summary>Compressed recordings waiting to be uploaded; each stays on disk until its upload completes.</summary>
public class PendingUploadQueue : DiskBackedQueue<PendingUploadQueue.Item>
{
    private readonly ChunkedUploader _uploader;

    public PendingUploadQueue(ChunkedUploader uploader) : base("upload-queue")
    {
        _uploader = uploader;
    }

    public event Action<int>? ItemUploaded;

    public event Action<bool>? UploadingChanged;

    public event Action<int, int>? UploadProgressChanged;

    public void Enqueue(string filePath, string title) => Add(new Item { FilePath = filePath, Title = title });

    protected override async Task HandleAsync(Item item)
    {
        ReportStatus($"در حال آپلود «{item.Title}»...");
        UploadingChanged?.Invoke(true);
        int sessionId;
        try
        {
            sessionId = await _uploader.UploadAsync(item.FilePath, item.Title, (done, total) => UploadProgressChanged?.Invoke(done, total));
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"آپلود «{item.Title}» انجام نشد و بعداً دوباره تلاش می‌شود: {ex.Message}");
        }
        finally
        {
            UploadingChanged?.Invoke(false);
        }

        try { File.Delete(item.FilePath); } catch { }
        ItemUploaded?.Invoke(sessionId);
    }

    public class Item
    {
        public string FilePath { get; set; } = "";
        public string Title { get; set; } = "";
    }
}
