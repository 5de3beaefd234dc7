using System.Text.Json;

namespace SelroZo.DesktopRecorder;

/// <summary>
/// Items kept as JSON files in a folder of the user's local app data until they are handled, one at a
/// time and in order. When handling throws, the item stays on disk, its message goes to StatusChanged,
/// and the queue tries again after RetryDelay; new items can still be added meanwhile.
/// </summary>
public abstract class DiskBackedQueue<T>
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(10);
    private readonly string _directory;
    private readonly object _lock = new();
    private readonly System.Threading.Timer _retryTimer;
    private bool _running;
    private bool _runAgain;

    protected DiskBackedQueue(string name)
    {
        _directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelroZo.DesktopRecorder", name);
        Directory.CreateDirectory(_directory);
        _retryTimer = new System.Threading.Timer(_ => Run());
    }

    public event Action<int>? QueueCountChanged;

    public event Action<string>? StatusChanged;

    /// <summary>Resumes the items that an earlier run left on disk.</summary>
    public void LoadPendingFromDisk()
    {
        QueueCountChanged?.Invoke(Files().Length);
        Run();
    }

    protected void Add(T item)
    {
        var file = Path.Combine(_directory, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.json");
        File.WriteAllText(file, JsonSerializer.Serialize(item, ApiClient.JsonOptions));
        QueueCountChanged?.Invoke(Files().Length);
        Run();
    }

    protected abstract Task HandleAsync(T item);

    protected void ReportStatus(string status) => StatusChanged?.Invoke(status);

    private string[] Files() => Directory.GetFiles(_directory, "*.json").OrderBy(f => f, StringComparer.Ordinal).ToArray();

    private void Run()
    {
        lock (_lock)
        {
            if (_running)
            {
                _runAgain = true;
                return;
            }

            _running = true;
        }

        _ = Task.Run(DrainAsync);
    }

    private async Task DrainAsync()
    {
        while (true)
        {
            var failed = false;
            foreach (var file in Files())
            {
                try
                {
                    await HandleAsync(JsonSerializer.Deserialize<T>(File.ReadAllText(file), ApiClient.JsonOptions)!);
                }
                catch (Exception ex)
                {
                    ReportStatus(ex.Message);
                    failed = true;
                    break;
                }

                File.Delete(file);
                QueueCountChanged?.Invoke(Files().Length);
            }

            lock (_lock)
            {
                if (!_runAgain)
                {
                    _running = false;
                    if (failed)
                    {
                        _retryTimer.Change(RetryDelay, Timeout.InfiniteTimeSpan);
                    }

                    return;
                }

                _runAgain = false;
            }
        }
    }
}
