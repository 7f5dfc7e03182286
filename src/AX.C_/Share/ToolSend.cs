namespace AX;

using System.Text.Json.Serialization;

/// <summary>
/// 한 도구가 <b>받을 수 있는 것</b> — 도구 표의 `send`에 적는다. <br/>
/// 안 적으면 어떤 메뉴에도 안 뜬다.
/// </summary>
/// <param name="Kinds">다른 것과 섞여도 받는 종류 (이미지·동영상·…)</param>
/// <param name="Alone">따로만 받는 종류 (이것 하나만 골랐을 때만 받는다)</param>
/// <param name="Folders">폴더도 받는다</param>
/// <param name="Any">뭘 골라도 받는다</param>
/// <param name="Verb">받으면 붙는 말</param> <param name="VerbMany">여러 개일 때 — 없으면 Verb</param>
public sealed record ToolSendRule(
    [property: JsonPropertyName("kinds")] string[] Kinds = null,
    [property: JsonPropertyName("alone")] string[] Alone = null,
    [property: JsonPropertyName("folders")] bool Folders = false,
    [property: JsonPropertyName("any")] bool Any = false,
    [property: JsonPropertyName("verb")] string Verb = "보내기",
    [property: JsonPropertyName("verbMany")] string VerbMany = null);

/// <summary>도구에 보내기 — 고른 것 중 받을 수 있는 것만, 많으면 잘라서.</summary>
public static class ToolSend
{
    /// <summary>한 번에 보낼 수 있는 장수</summary>
    public const int Limit = 500;

    /// <summary>
    /// 고른 경로를 <b>되는 것 · 안 되는 것</b>으로 가른다.
    /// </summary>
    public static SendSplit Split(string toolId, IEnumerable<string> paths)
    {
        // An unknown toolId gives no rule, so every existing file is left out under its kind
        // label.
        ToolSendRule rule = ToolTable.Find(toolId)?.Send;
        List<string> accepted = [];   // 받는 것
        List<string> alones = [];     // 따로의 것 — 다른 것이 하나라도 끼면 뺀다
        List<(string Label, int Count)> left = [];

        // 왜 뺐는지를 종류마다 센다 — 사람이 무엇이 왜 빠졌는지 알아야 한다
        void Leave(string label)
        {
            // Labels keep the order they were first met, so the note lists them that way.
            int i = left.FindIndex(s => s.Label == label);
            if (i < 0)
            {
                left.Add((label, 1));
            }
            else
            {
                left[i] = (label, left[i].Count + 1);
            }
        }

        // Trailing separators are trimmed first, so "C:\a\" and "c:\A" count as one.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);   // 같은 것이 두 번 들어와도 한 번만 센다
        int total = 0;
        foreach (string raw in paths)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }
            string p = Path.TrimEndingDirectorySeparator(raw);
            if (!seen.Add(p))
            { continue; }
            // Every distinct non-blank path counts, even one that is later left out. The alone
            // rule below depends on that.
            total++;

            bool dir = Directory.Exists(p);
            // Folders are settled before any file check. Any and Kinds never accept a folder.
            if (dir && rule?.Folders == true)
            {
                accepted.Add(p);
                continue;
            }
            if (dir)
            {
                Leave("폴더");
                continue;
            }
            if (!File.Exists(p))
            {
                Leave("없는 파일");
                continue;
            }
            if (rule == null)
            {
                Leave(MediaKinds.LabelOf(p));
                continue;
            }
            // Any takes every existing file. A null Kinds is treated as empty.
            if (rule.Any || (rule.Kinds ?? []).Any(k => MediaKinds.Has(k, p)))
            {
                accepted.Add(p);
                continue;
            }
            if ((rule.Alone ?? []).Any(k => MediaKinds.Has(k, p)))
            {
                alones.Add(p);
                continue;
            }
            Leave(MediaKinds.LabelOf(p));
        }

        // 따로의 것은 그것 하나만 골랐을 때만 받는다
        if (alones.Count == 1 && accepted.Count == 0 && total == 1)
        {
            accepted.Add(alones[0]);
        }
        else
        {
            foreach (string f in alones)
            {
                Leave(MediaKinds.LabelOf(f));
            }
        }

        // With 620 accepted, the first 500 in input order are sent and Over is 120.
        int over = Math.Max(0, accepted.Count - Limit);
        return new SendSplit(over > 0 ? [.. accepted.Take(Limit)] : accepted, left, over);
    }

    /// <summary>토스트의 첫 줄 — 보낼 것이 하나이냐 여럿이냐에 따라 말이 갈린다</summary>
    public static string Action(ToolInfo tool, SendSplit split) =>
        (split.Accepted.Count == 1 ? "고른 것을 " : $"고른 {split.Accepted.Count}개를 ")
        + ((split.Accepted.Count > 1 ? tool.Send?.VerbMany : null) ?? tool.Send?.Verb ?? "보내기");

    /// <summary>받지 않는 것이 있을 때의 말 — 없으면 <c>null</c></summary>
    public static string LeftNote(ToolInfo tool, SendSplit split)
    {
        List<string> notes = [];
        if (split.Left.Count > 0)
        {
            // With two kinds this reads like "A 2개 · B 1개는 … 뺐습니다".
            notes.Add(string.Join(" · ", split.Left.Select(l => $"{l.Label} {l.Count}개")) + "는 " + tool.Label + " 가 받지 않아 뺐습니다");
        }
        if (split.Over > 0)
        {
            notes.Add($"한 번에 {Limit}개까지라 {split.Over}개는 뺐습니다");
        }
        return notes.Count > 0 ? string.Join(" · ", notes) : null;
    }

    /// <summary>보낸 뒤 토스트에 적는 말</summary>
    public static string SentNote(ToolInfo tool, SendSplit split)
    {
        string head = tool.Label + " 로 보냈습니다 · ";
        // A single file is shown by name, and anything else by its count.
        string thing = split.Accepted.Count == 1 ? Path.GetFileName(split.Accepted[0]) : split.Accepted.Count + "개";
        string note = LeftNote(tool, split);
        return head + thing + (note != null ? " · " + note : "");
    }
}

/// <summary>받을 수 있는 것의 몫을 정한 결과</summary>
public sealed record SendSplit(IReadOnlyList<string> Accepted, IReadOnlyList<(string Label, int Count)> Left, int Over)
{
    public static readonly SendSplit Empty = new([], [], 0);

    /// <summary>받지 않아서 뺀 것의 수</summary>
    public int LeftCount => Left.Sum(l => l.Count);
}
