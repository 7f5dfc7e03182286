namespace AX;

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
