// STAND-IN for the website, its SMS sign-in and its cloud speech recognition, which can't be had here.
// State lives in memory only. Each SMS code goes to the console and to GET stub/sms/{phone}; the
// transcript of an upload is computed from what was uploaded and says it comes from the stand-in.
// POST stub/force-local {enabled, message} plays the admin's global offline switch.
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var gate = new object();
var codes = new Dictionary<string, string>();
var tokens = new HashSet<string>();
var sessions = new List<Session>();
var transcripts = new List<JsonElement>();
var forceLocal = (Enabled: false, Message: (string?)null);

IResult Error(string message, int status = 400) => Results.Json(new { error = message }, statusCode: status);
IResult Ok(object value) => Results.Json(value);
string? Text(JsonElement body, string name) => body.TryGetProperty(name, out var value) ? value.GetString() : null;

// Runs an endpoint that needs the Bearer token and, given an id, the upload session, under the lock.
IResult Guarded(HttpRequest request, int? id, Func<Session?, IResult> handle)
{
    var header = request.Headers.Authorization.ToString();
    lock (gate)
    {
        if (!header.StartsWith("Bearer ") || !tokens.Contains(header[7..])) return Error("ابتدا وارد شوید.", 401);
        if (id is { } i && (i < 1 || i > sessions.Count)) return Error("جلسه پیدا نشد.", 404);
        return handle(id is { } n ? sessions[n - 1] : null);
    }
}

app.MapPost("/api/auth/request-otp", (JsonElement body) =>
{
    var phone = Text(body, "phone");
    if (string.IsNullOrWhiteSpace(phone)) return Error("شماره موبایل لازم است.");
    var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
    lock (gate) codes[phone] = code;
    Console.WriteLine($"SMS to {phone}: code {code}");
    return Ok(new { });
});

app.MapGet("/stub/sms/{phone}", (string phone) =>
{
    lock (gate) return codes.TryGetValue(phone, out var code) ? Ok(new { phone, code }) : Error("پیامکی نیست.", 404);
});

app.MapPost("/api/auth/verify-otp", (JsonElement body) =>
{
    lock (gate)
    {
        var phone = Text(body, "phone") ?? "";
        if (!codes.TryGetValue(phone, out var code) || code != Text(body, "otp")) return Error("کد تایید اشتباه است.", 401);
        codes.Remove(phone);
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        tokens.Add(token);
        return Ok(new { token });
    }
});

app.MapGet("/api/system/status", (HttpRequest request) =>
    Guarded(request, null, _ => Ok(new { forceLocalMode = forceLocal.Enabled, message = forceLocal.Message })));

app.MapPost("/stub/force-local", (JsonElement body) =>
{
    lock (gate) forceLocal = (body.GetProperty("enabled").GetBoolean(), Text(body, "message"));
    Console.WriteLine($"forceLocalMode = {forceLocal.Enabled}");
    return Ok(new { });
});

app.MapPost("/api/recordings", (HttpRequest request, JsonElement body) => Guarded(request, null, _ =>
{
    sessions.Add(new Session(Text(body, "title") ?? "", body.GetProperty("totalBytes").GetInt64(), body.GetProperty("totalChunks").GetInt32()));
    return Ok(new { sessionId = sessions.Count });
}));

app.MapPut("/api/recordings/{id:int}/chunks/{index:int}", async (HttpRequest request, int id, int index) =>
{
    using var data = new MemoryStream();
    await request.Body.CopyToAsync(data);
    return Guarded(request, id, session =>
    {
        if (session!.Status != "Uploading" || index < 0 || index >= session.TotalChunks) return Error("این قطعه پذیرفته نمی‌شود.", 409);
        session.Chunks[index] = data.ToArray();
        return Ok(new { });
    });
});

app.MapPost("/api/recordings/{id:int}/complete", (HttpRequest request, int id) => Guarded(request, id, session =>
{
    var bytes = session!.Chunks.Values.SelectMany(c => c).ToArray();
    if (session.Chunks.Count != session.TotalChunks || bytes.Length != session.TotalBytes)
    {
        session.Status = "Failed";
        session.ErrorMessage = $"حجم دریافتی ({bytes.Length} بایت) با حجم اعلام‌شده ({session.TotalBytes} بایت) یکی نیست.";
    }
    else
    {
        session.Status = "Processing";
        session.TotalSegments = Math.Clamp(bytes.Length / 32768, 1, 5);
        session.Transcript = $"[متن آزمایشی سرور جایگزین] «{session.Title}»: {bytes.Length} بایت در {session.TotalChunks} قطعه، SHA-256 {Convert.ToHexString(SHA256.HashData(bytes))[..16]}";
    }

    Console.WriteLine($"recording {id} \"{session.Title}\": {session.Status}");
    return Ok(new { status = session.Status });
}));

// Each poll of a processing session advances it by one segment, then completes it.
app.MapGet("/api/recordings/{id:int}/status", (HttpRequest request, int id) => Guarded(request, id, session =>
{
    if (session!.Status == "Processing" && session.ProcessedSegments < session.TotalSegments) session.ProcessedSegments++;
    else if (session.Status == "Processing") session.Status = "Completed";
    return Ok(new
    {
        status = session.Status,
        processedSegments = session.ProcessedSegments,
        totalSegments = session.TotalSegments,
        transcript = session.Status == "Completed" ? session.Transcript : null,
        errorMessage = session.ErrorMessage
    });
}));

app.MapPost("/api/transcripts", (HttpRequest request, JsonElement body) => Guarded(request, null, _ =>
{
    transcripts.Add(body.Clone());
    Console.WriteLine($"transcript {transcripts.Count} received: \"{Text(body, "title")}\", {body.GetProperty("segments").GetArrayLength()} segments");
    return Ok(new { id = transcripts.Count });
}));

app.Run();

internal class Session(string title, long totalBytes, int totalChunks)
{
    public string Title { get; } = title;
    public long TotalBytes { get; } = totalBytes;
    public int TotalChunks { get; } = totalChunks;
    public SortedDictionary<int, byte[]> Chunks { get; } = new();
    public string Status { get; set; } = "Uploading";
    public int ProcessedSegments { get; set; }
    public int? TotalSegments { get; set; }
    public string? Transcript { get; set; }
    public string? ErrorMessage { get; set; }
}
