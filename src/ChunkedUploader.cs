using System.Text.Json;

namespace SelroZo.DesktopRecorder;

/// <summary>Uploads one recording to the website in fixed-size chunks.</summary>
public class ChunkedUploader
{
    private const int ChunkSize = 512 * 1024;
    private readonly ApiClient _api;

    public ChunkedUploader(ApiClient api)
    {
        _api = api;
    }

    /// <summary>Creates the session, sends every chunk, completes it and returns the session id.
    /// A failed call throws with the client's message.</summary>
    public async Task<int> UploadAsync(string filePath, string title, Action<int, int>? progress = null)
    {
        var length = new FileInfo(filePath).Length;
        var totalChunks = (int)Math.Max(1, (length + ChunkSize - 1) / ChunkSize);
        var created = Check(await _api.CreateRecordingAsync(title, Path.GetFileName(filePath), length, totalChunks));
        var sessionId = created.GetProperty("sessionId").GetInt32();

        var buffer = new byte[ChunkSize];
        using var stream = File.OpenRead(filePath);
        for (var index = 0; index < totalChunks; index++)
        {
            int count = 0, read;
            while (count < ChunkSize && (read = await stream.ReadAsync(buffer, count, ChunkSize - count)) > 0)
            {
                count += read;
            }

            Check(await _api.UploadChunkAsync(sessionId, index, buffer, count));
            progress?.Invoke(index + 1, totalChunks);
        }

        Check(await _api.CompleteRecordingAsync(sessionId));
        return sessionId;
    }

    private static JsonElement Check(ApiResult result) =>
        result.Success ? result.Body ?? default : throw new InvalidOperationException(result.Error);
}
