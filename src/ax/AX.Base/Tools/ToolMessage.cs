/*
 * Carries one line of JSON between tools: a command name plus optional paths, position, action,
 * frame and note. ToJson writes it, and TryParse reads a line back, rejecting blank, malformed or
 * command-less text.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AX;
public sealed record ToolMessage {
    public static readonly ToolMessage Activate = new() { Cmd = "activate" };

    [JsonPropertyName("cmd")] public string Cmd { get; init; } = "";
    [JsonPropertyName("paths")] public IReadOnlyList<string> Paths { get; init; } = [];
    [JsonPropertyName("path")] public string? Path { get; init; }
    [JsonPropertyName("at")] public double? At { get; init; }
    [JsonPropertyName("action")] public string? Action { get; init; }
    [JsonPropertyName("frame")] public string? Frame { get; init; }
    [JsonPropertyName("note")] public string? Note { get; init; }

    [JsonIgnore] public bool IsSend => Paths.Count > 0;

    /// <summary>
    /// Null optional fields are left out when writing, but Paths is never null, so an empty list is
    /// still written as [].
    /// </summary>
    static readonly JsonSerializerOptions Json = new() {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static bool TryParse(string? line, [NotNullWhen(true)] out ToolMessage? message) {
        message = null;
        if (string.IsNullOrWhiteSpace(line)) return false;
        try {
            message = JsonSerializer.Deserialize<ToolMessage>(line, Json);
        } catch (JsonException) {
            return false;
        }
        // This rejects a literal null line (no message) and any object without cmd, since Cmd then
        // keeps its default "".
        if (message is { Cmd.Length: > 0 }) return true;
        message = null;
        return false;
    }
}
