using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace AX;

/// <summary>제보 묶음을 서버에 올리고, 올리지 못한 것을 남겨 둡니다</summary>
/// <remarks>
/// 같은 오류는 한 번만 되묻습니다. 프로그램이 도중에 꺼졌으면 그다음 실행에서 같은 내용을 한 번 더 보냅니다.
/// 보내지 못했을 뿐, 지울 이유가 없습니다.
/// </remarks>
public static partial class ProblemReports
{
    /// <summary>기본 수신처. 환경 변수 AX_REPORT_URL 이 있으면 그것이 이깁니다</summary>
    public const string DefaultEndpoint = "https://problem-reports.example/api/report";

    /// <summary>신고 묶음이 있는 하위 폴더</summary>
    public const string FolderName = "reports";

    private static readonly object Gate = new();

    /// <summary>상주 묶음 폴더를 이 값으로 바꿉니다 — 묶음이 시작되기 전에 둡니다</summary>
    public static string? Folder { get; set; } = Path.Combine(SettingsFolder.Default, FolderName);

    /// <summary>첨부 한 그림 묶음의 상한</summary>
    public const int MaxImageBytes = 1_572_864;

    /// <summary>보낼 수 있는 그림 수 — 서버와 같은 수여야 합니다</summary>
    public const int MaxImages = 5;
    /// <summary>
    /// One client for every report post; 30 seconds bounds each whole request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>그림을 따로 잇는 통로 — 일반 통로의 시간 안에 묶음 전체가 닿지 않을 수 있어</summary>
    private static readonly HttpClient ImageHttp = new() { Timeout = TimeSpan.FromSeconds(90) };

    /// <summary>환경 변수가 있으면 그것이 이깁니다</summary>
    public static string Endpoint =>
        Environment.GetEnvironmentVariable("AX_REPORT_URL") is { Length: > 0 } value ? value : DefaultEndpoint;

    /// <summary>
    /// These paths need Folder to be non-null when used; Path.Combine throws on null.
    /// </summary>
    private static string PendingFolder => Path.Combine(Folder!, "pending");
    private static string HandledPath => Path.Combine(Folder!, "handled.json");
    private static string OptionsPath => Path.Combine(Folder!, "options.json");
    /// <summary>제보를 묻지 않고 바로 보낼지 — options.json 에 적습니다</summary>
    public static bool AutoSend
    {
        get
        {
            try
            {
                // A missing file or a missing "autoSend" key reads as false. A non-bool value
                // makes GetBoolean throw InvalidOperationException, which the catch below handles.
                if (File.Exists(OptionsPath)
                    && JsonDocument.Parse(File.ReadAllText(OptionsPath)).RootElement.TryGetProperty("autoSend", out var value))
                    return value.GetBoolean();
                return false;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
            {
                // Unreadable or malformed options fall back to asking each time.
                return false;
            }
        }
        set
        {
            try
            {
                // The file holds only this one key, so it is rewritten whole.
                AtomicFile.Write(OptionsPath, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { autoSend = value })), true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A failed save is logged, not thrown; the next read still returns the old value.
                CrashGuard.Log("report-options", e);
            }
        }
    }

    /// <summary>보내지 못한 묶음 — (경로, 내용). 읽지 못한 것은 건너뛰고, 깨졌거나 이미 올린 것은 지웁니다</summary>
    public static List<(string Path, ProblemReport Report)> Pending()
    {
        var found = new List<(string, ProblemReport)>();
        try
        {
            if (!Directory.Exists(PendingFolder)) return found;
            // Oldest first by last write time, so earlier reports are offered first.
            foreach (var file in new DirectoryInfo(PendingFolder).GetFiles("*.json").OrderBy(f => f.LastWriteTimeUtc))
            {
                ProblemReport? report;
                try { report = ProblemReport.FromJson(File.ReadAllText(file.FullName)); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
                // Unusable content and reports already sent are deleted so they aren't offered
                // again.
                if (report is null || IsHandled(report)) { Discard(file.FullName); continue; }
                found.Add((file.FullName, report));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return found;
    }

    /// <summary>묶음 파일을 지웁니다 — 지우지 못해도 넘어갑니다</summary>
    public static void Discard(string? path)
    {
        if (path is null) return;
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>이미 올렸는지 — 사용자 제보와 시험은 언제나 아직 올리지 않은 것으로 봅니다</summary>
    public static bool IsHandled(ProblemReport report)
    {
        // User and test reports skip the handled list and are always sent; only other kinds are
        // deduplicated by HandledKey.
        if (report.Kind is "user" or "test") return false;
        return ReadHandled().ContainsKey(HandledKey(report));
    }

    private static Dictionary<string, string> ReadHandled()
    {
        try
        {
            // A missing or corrupt handled.json reads as empty, so every report counts as not yet
            // sent.
            if (File.Exists(HandledPath))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(HandledPath)) ?? [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        return [];
    }

    /// <summary>묶음을 수신처로 보냅니다</summary>
    public static async Task<string> SendAsync(ProblemReport report, CancellationToken token = default)
    {
        var packed = report.Pack();
        using var content = new ByteArrayContent(packed);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/gzip");
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint) { Content = content };
        request.Headers.UserAgent.ParseAdd($"AX/{report.Version} ({report.Tool})");
        var clock = Stopwatch.StartNew();
        // Cancellation or a network failure throws here, before MarkHandled, so the report stays
        // unsent.
        using var response = await Http.SendAsync(request, token).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            string? error = null;
            // The server's "error" field if present; a body that isn't JSON or lacks the field
            // leaves it null.
            try { error = JsonDocument.Parse(body).RootElement.GetProperty("error").GetString(); }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException) { }
            throw new ReportRejectedException((int)response.StatusCode, error);
        }
        string id;
        // A 2xx reply without a readable id still counts as sent, and "?" is returned.
        try { id = JsonDocument.Parse(body).RootElement.GetProperty("id").GetString() ?? "?"; }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException) { id = "?"; }
        // Marked only after a 2xx reply.
        MarkHandled(report);
        CrashGuard.Note("report-sent", $"{report.Kind} {report.Fingerprint} · {packed.Length:N0} 바이트 · {clock.ElapsedMilliseconds} ms · 번호 {id}");
        return id;
    }

    /// <summary>받은 제보 번호에 그림 한 장을 붙여 보냅니다</summary>
    public static async Task SendImageAsync(string id, int n, byte[] jpeg, string userAgent, CancellationToken token = default)
    {
        // Checked before any request is made; 1_572_864 bytes is 1.5 MiB, i.e. 1,536 KB.
        if (jpeg.Length > MaxImageBytes)
            throw new IOException($"그림이 너무 큽니다 · {jpeg.Length / 1024:N0} KB");
        using var content = new ByteArrayContent(jpeg);
        content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
        // TrimEnd avoids a double slash, and the id is escaped so it can't break the query:
        // ".../report/" with n=2 becomes ".../report/image?id=...&n=2".
        var address = $"{Endpoint.TrimEnd('/')}/image?id={Uri.EscapeDataString(id)}&n={n}";
        using var request = new HttpRequestMessage(HttpMethod.Post, address) { Content = content };
        request.Headers.UserAgent.ParseAdd(userAgent);
        using var response = await ImageHttp.SendAsync(request, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
            string? error = null;
            try { error = JsonDocument.Parse(body).RootElement.GetProperty("error").GetString(); }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException) { }
            // Image failures throw a plain HttpRequestException, so callers get no Permanent flag
            // for them.
            throw new HttpRequestException($"그림을 받지 않았습니다 · {(int)response.StatusCode}{(error is null ? "" : " " + error)}");
        }
        CrashGuard.Note("report-image", $"{id} · 그림 {n} · {jpeg.Length:N0} 바이트");
    }
}

/// <summary>수신처가 받지 않았다 — 네트워크가 아니라 내용이 문제일 때</summary>
public sealed class ReportRejectedException(int status, string? message)
    : HttpRequestException($"수신처가 받지 않았습니다 · {status}{(message is null ? "" : " " + message)}")
{
    /// <summary>수신처가 돌려준 상태 번호</summary>
    public int Status { get; } = status;

    /// <summary>수신처가 알려 준 까닭</summary>
    public string? Error { get; } = message;

    /// <summary>다시 보내도 받지 않을 거절인지 — 408·429 를 뺀 4xx</summary>
    public bool Permanent => Status is >= 400 and < 500 and not 408 and not 429;
}
