/*
 * Maps file paths to media-kind labels using a JSON table that is embedded in the assembly and
 * loaded once, on first use. Kinds are looked up by name to get their extension lists. LabelOf
 * walks the table's labelOrder and returns the label of the first kind whose extensions match the
 * path, or a fixed fallback label if none match.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AX;
public static class MediaKinds {
    public const string FileName = "media-kinds.json";

    /// <summary>
    /// Lazy delays reading the resource until a member is first used. A missing or unparsable
    /// resource throws on that access, and the exception is cached and rethrown on later accesses.
    /// </summary>
    static readonly Lazy<Table> Loaded = new(Load);

    static Table Load() {
        // The resource name is "AX." plus the file name, so the embedded resource must carry
        // exactly that logical name.
        using var stream = typeof(MediaKinds).Assembly.GetManifestResourceStream("AX." + FileName)
            ?? throw new InvalidOperationException(FileName + " 이 어셈블리에 없습니다");
        var options = new JsonSerializerOptions {
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };
        return JsonSerializer.Deserialize<Table>(stream, options)
            ?? throw new InvalidOperationException(FileName + " 을 읽지 못했습니다");
    }

    public static IReadOnlyCollection<string> Names => Loaded.Value.Kinds.Keys;

    public static IReadOnlyList<string> Extensions(string kind) =>
        Loaded.Value.Kinds.TryGetValue(kind, out var entry) ? entry.Ext : Array.Empty<string>();

    /// <summary>
    /// Path.GetExtension includes the leading dot, so ext entries must include it too, e.g. ".mp4".
    /// Matching ignores case, and an unknown kind gives false.
    /// </summary>
    public static bool Has(string kind, string path) =>
        Loaded.Value.Kinds.TryGetValue(kind, out var entry)
        && entry.Ext.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    public static string LabelOf(string path) {
        var table = Loaded.Value;
        // Order decides ties: when an extension belongs to several kinds, the first one in
        // labelOrder wins. A kind missing from labelOrder never supplies a label.
        foreach (var kind in table.LabelOrder)
            if (Has(kind, path)) return table.Kinds[kind].Label;
        return "파일";
    }

    sealed record Kind(
        [property: JsonPropertyName("label")] string Label,
        [property: JsonPropertyName("ext")] string[] Ext);

    sealed record Table(
        [property: JsonPropertyName("kinds")] Dictionary<string, Kind> Kinds,
        [property: JsonPropertyName("labelOrder")] string[] LabelOrder);
}
