using System.Configuration;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace SelroZo.DesktopRecorder;

/// <summary>The outcome of one call to the website.</summary>
public class ApiResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public JsonElement? Body { get; set; }
}

/// <summary>The website's JSON API. Calls never throw on network or server errors; they return a failed result.</summary>
public class ApiClient
{
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(ConfigurationManager.AppSettings["ApiBaseUrl"] ?? "http://127.0.0.1:5080/"),
        Timeout = TimeSpan.FromMinutes(2)
    };

    public string? Token { get; set; }

    public Task<ApiResult> RequestOtpAsync(string phone) => SendAsync(HttpMethod.Post, "api/auth/request-otp", Json(new { phone }));

    public Task<ApiResult> VerifyOtpAsync(string phone, string otp) => SendAsync(HttpMethod.Post, "api/auth/verify-otp", Json(new { phone, otp }));

    public Task<ApiResult> GetSystemStatusAsync() => SendAsync(HttpMethod.Get, "api/system/status", null);

    public Task<ApiResult> GetStatusAsync(int sessionId) => SendAsync(HttpMethod.Get, $"api/recordings/{sessionId}/status", null);

    public Task<ApiResult> CreateRecordingAsync(string title, string fileName, long totalBytes, int totalChunks) =>
        SendAsync(HttpMethod.Post, "api/recordings", Json(new { title, fileName, totalBytes, totalChunks }));

    public Task<ApiResult> UploadChunkAsync(int sessionId, int index, byte[] data, int count) =>
        SendAsync(HttpMethod.Put, $"api/recordings/{sessionId}/chunks/{index}", new ByteArrayContent(data, 0, count));

    public Task<ApiResult> CompleteRecordingAsync(int sessionId) => SendAsync(HttpMethod.Post, $"api/recordings/{sessionId}/complete", null);

    public Task<ApiResult> SubmitTranscriptAsync(string title, IReadOnlyList<TranscriptSegment> segments) =>
        SendAsync(HttpMethod.Post, "api/transcripts", Json(new { title, segments }));

    private static HttpContent Json(object value) =>
        new StringContent(JsonSerializer.Serialize(value, JsonOptions), Encoding.UTF8, "application/json");

    private async Task<ApiResult> SendAsync(HttpMethod method, string path, HttpContent? content)
    {
        using var request = new HttpRequestMessage(method, path) { Content = content };
        if (Token != null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        }

        HttpResponseMessage response;
        string text;
        try
        {
            response = await _http.SendAsync(request).ConfigureAwait(false);
            text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new ApiResult { Error = "ارتباط با سرور برقرار نشد. اتصال اینترنت را بررسی کن." };
        }

        using (response)
        {
            JsonElement? body = null;
            try
            {
                body = string.IsNullOrWhiteSpace(text) ? null : JsonDocument.Parse(text).RootElement.Clone();
            }
            catch (JsonException)
            {
            }

            if (response.IsSuccessStatusCode)
            {
                return new ApiResult { Success = true, Body = body };
            }

            var error = body is { ValueKind: JsonValueKind.Object } b && b.TryGetProperty("error", out var e) ? e.GetString() : null;
            return new ApiResult { Error = error ?? $"خطای سرور ({(int)response.StatusCode})", Body = body };
        }
    }
}
