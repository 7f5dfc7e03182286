// 문제 보고 수신처의 대역 — 만든 이의 서버(ProblemReports.Endpoint) 대신 이 컴퓨터의 루프백 포트에서 받는다.
// gzip 묶음을 풀어 읽고 저장한 뒤 번호를 돌려주고, 아는 번호에만 그림을 MaxImages 장, 한 장 MaxImageBytes 까지 받는다.
// 쓰는 법: dotnet run --project stubs/ReportReceiver -- [포트] [저장 폴더]
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using AX;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var folder = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "ax-reports");
using var receiver = new ReportReceiver($"http://127.0.0.1:{port}/", folder);
Console.WriteLine($"받는 중 · AX_REPORT_URL=http://127.0.0.1:{port}/api/report · 저장: {folder}");
await Task.Delay(Timeout.Infinite);

public sealed class ReportReceiver : IDisposable
{
    readonly HttpListener _listener = new();
    readonly string _folder;
    readonly Dictionary<string, int> _images = [];

    public ReportReceiver(string prefix, string folder)
    {
        _folder = folder;
        Directory.CreateDirectory(folder);
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            var (status, answer) = Handle(context.Request);
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    (int, object) Handle(HttpListenerRequest request)
    {
        using var body = new MemoryStream();
        request.InputStream.CopyTo(body);
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        if (request.HttpMethod != "POST") return (405, new { error = "POST 만 받습니다" });
        if (path.EndsWith("/report/image")) return Image(request.QueryString["id"], request.QueryString["n"], body.ToArray());
        if (path.EndsWith("/report")) return Report(body.ToArray());
        return (404, new { error = "없는 주소입니다" });
    }

    (int, object) Report(byte[] packed)
    {
        ProblemReport? report;
        try
        {
            using var unpacked = new StreamReader(new GZipStream(new MemoryStream(packed), CompressionMode.Decompress), Encoding.UTF8);
            report = ProblemReport.FromJson(unpacked.ReadToEnd());
        }
        catch (InvalidDataException) { report = null; }
        if (report is null) return (400, new { error = "묶음을 읽지 못했습니다" });
        var id = Guid.NewGuid().ToString("N")[..10];
        File.WriteAllText(Path.Combine(_folder, id + ".json"), report.ToJson());
        _images[id] = 0;
        Console.WriteLine($"받음 {id} · {report.Kind} · {report.Tool} {report.Version} · {report.Title}");
        return (200, new { id });
    }

    (int, object) Image(string? id, string? n, byte[] jpeg)
    {
        if (id is null || !_images.TryGetValue(id, out var count)) return (404, new { error = "모르는 번호입니다" });
        if (!int.TryParse(n, out var number)) return (400, new { error = "그림 차례가 없습니다" });
        if (count >= ProblemReports.MaxImages) return (400, new { error = $"그림은 {ProblemReports.MaxImages}장까지입니다" });
        if (jpeg.Length > ProblemReports.MaxImageBytes) return (413, new { error = "그림이 너무 큽니다" });
        if (jpeg is not [0xFF, 0xD8, 0xFF, ..]) return (415, new { error = "JPEG 가 아닙니다" });
        File.WriteAllBytes(Path.Combine(_folder, $"{id}-{number}.jpg"), jpeg);
        _images[id] = count + 1;
        Console.WriteLine($"그림 {id} · {number} · {jpeg.Length:N0} 바이트");
        return (200, new { id, n = number });
    }

    public void Dispose() => _listener.Close();
}
