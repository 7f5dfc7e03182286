namespace AX;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// 도구 하나의 정의.
/// </summary>
public sealed record ToolInfo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("exe")] string Exe,
    [property: JsonPropertyName("icon")] string Icon,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("single")] bool Single = true,
    [property: JsonPropertyName("group")] string Group = null,
    // 도구에 붙여 넘길 인자
    [property: JsonPropertyName("args")] string[] Args = null,
    // 보내기로 어떤 것을 받는지 — <c>null</c>이면 보내기 메뉴에 뜨지 않는다
    [property: JsonPropertyName("send")] ToolSendRule Send = null)
{
    /// <summary>메뉴에 적는 이름 — 키(id)를 대문자로</summary>
    [JsonIgnore]
    public string Label => Id.ToUpperInvariant();
}

/// <summary>
/// 도구 표 — 어셈블리에 담긴 <c>tools.json</c>을 읽는다.
/// </summary>
public static class ToolTable
{
    /// <summary>
    /// The embedded resource must be named "AX." plus this, AX.tools.json.
    /// </summary>
    public const string FileName = "tools.json";

    /// <summary>
    /// The table is loaded on first access only. A failure is cached by Lazy and thrown again on
    /// every later access.
    /// </summary>
    private static readonly Lazy<ToolInfo[]> Loaded = new(Load);

    private static ToolInfo[] Load()
    {
        using var stream = typeof(ToolTable).Assembly.GetManifestResourceStream("AX." + FileName)
            ?? throw new InvalidOperationException(FileName + " 이 어셈블리에 없습니다");
        // Fields missing from the JSON take the record's defaults. A tool without "single" counts
        // as single, and one without "send" gets no send menu.
        return JsonSerializer.Deserialize<ToolInfo[]>(stream)
            ?? throw new InvalidOperationException(FileName + " 을 읽지 못했습니다");
    }

    /// <summary>표에 적힌 모든 도구</summary>
    public static IReadOnlyList<ToolInfo> All => Loaded.Value;

    /// <summary>id로 찾는다 — 대소문자는 가리지 않는다</summary>
    public static ToolInfo? Find(string id) =>
        All.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>도구 실행 파일의 경로</summary>
    public static string ExePath(ToolInfo tool) => ToolPaths.Executable(tool.Exe);
}
