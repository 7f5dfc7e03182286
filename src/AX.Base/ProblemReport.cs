using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace AX;

/// <summary>
/// A problem or a wish, written down and ready to travel.
///
/// A report is one small, versioned file that says what the machine was,
/// which build, and sections of the recent session.
/// </summary>
public sealed class ProblemReport
{
  /// <summary>
  /// This caps the gzip output at 204,800 bytes. Each section is cut separately to 65,536
  /// characters before packing.
  /// </summary>
  public const int MaxPackedBytes = 200 * 1024;
  public const int MaxSectionChars = 64 * 1024;

  public const string TopicBug = "bug";
  public const string TopicWish = "wish";

  public int Schema { get; init; } = 1;

  /// <summary>Random per report.</summary>
  public string Id { get; init; } = Guid.NewGuid().ToString("N")[..12];

  public string Kind { get; init; } = "error";     // error | user | ...
  public string Tool { get; init; } = "";
  public string Version { get; init; } = "";
  public string? Commit { get; init; }
  public string? Channel { get; init; }
  public DateTime Time { get; init; } = DateTime.UtcNow;
  public string Fingerprint { get; init; } = "";
  public string Title { get; init; } = "";

  /// <summary>The person's own words (wish/bug form).</summary>
  public string Comment { get; set; } = "";

  /// <summary>The form's bug/wish distinction; set by Feedback, unset otherwise.</summary>
  public string? Topic { get; set; }

  /// <summary>How to reach the person, if they gave it.</summary>
  public string? Contact { get; set; } = "";

  public int? Images { get; set; }

  /// <summary>
  /// A weak run-mode label.
  /// </summary>
  public bool? Sandbox { get; init; } = SandboxMark();

  /// <summary>True when AX_REPORT_SANDBOX=1; otherwise unset (null).</summary>
  public static bool? SandboxMark() =>
    Environment.GetEnvironmentVariable("AX_REPORT_SANDBOX") == "1" ? true : null;

  /// <summary>JSON name `system` (not `pc`); internal code reads via Pc to keep
  /// call sites readable.</summary>
  [JsonPropertyName("system")]
  public List<KeyValuePair<string, string>> Pc { get; init; } = [];

  public List<Section> Sections { get; init; } = [];

  public sealed record Section(string Name, string Text);

  /// <summary>A bug or a wish from a person with the app open.</summary>
  public static ProblemReport Feedback(string topic, string text, string contact, bool withSystem, string? tool = null)
  {
    var trimmed = (text ?? "").Trim();
    var scrubbed = Scrub(trimmed);
    var body = Tail(scrubbed, MaxCommentChars);
    // A fresh GUID as the fingerprint key gives every piece of feedback its own group. Scrubbing
    // before FirstLine keeps names out of the title.
    var report = Create("user", FirstLine(scrubbed), Guid.NewGuid().ToString("N"), [], tool: tool, withSystem: withSystem);
    report.Topic = topic == TopicWish ? TopicWish : TopicBug;
    report.Comment = body;
    var c = (contact ?? "").Trim();
    // Contact is cut at 200 characters and, unlike the comment, is not scrubbed.
    report.Contact = c.Length > 200 ? c[..200] : c;
    return report;
  }

  public const int MaxCommentChars = 4000;

  public static string FirstLine(string text, int max = 80)
  {
    var first = (text ?? "").Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
    // Example with max 80: a 100-character line becomes 79 characters plus "…". max must be at
    // least 1 whenever a line is longer than it.
    return first.Length <= max ? first : first[..(max - 1)].TrimEnd() + "…";
  }

  public static ProblemReport Create(string kind, string title, string fingerprintKey,
    IEnumerable<Section> sections, string? tool = null, string? version = null,
    string? commit = null, bool withSystem = true)
  {
    tool ??= CrashGuard.Tool;
    // Scrub runs before Tail, so a name that straddles the cut point is already replaced. Blank
    // sections are dropped.
    return new ProblemReport
    {
      Kind = kind,
      Tool = tool,
      Version = version ?? BuildInfo.Version,
      Commit = commit ?? BuildInfo.Commit,
      Channel = BuildInfo.Channel,        // null when no manifest was found — omitted from JSON
      Title = Scrub(title),
      Fingerprint = MakeFingerprint(tool, kind, fingerprintKey),
      Pc = withSystem ? SystemInfo.Collect() : [],
      Sections = sections
        .Where(s => !string.IsNullOrWhiteSpace(s.Text))
        .Select(s => new Section(s.Name, Tail(Scrub(s.Text), MaxSectionChars)))
        .ToList(),
    };
  }

  public string ToJson() => JsonSerializer.Serialize(this, Json);

  public static ProblemReport? FromJson(string json)
  {
    // Properties missing from the JSON keep their initializers: a new Id, the reading time and the
    // reading process's sandbox mark.
    try { return JsonSerializer.Deserialize<ProblemReport>(json, Json); }
    catch (JsonException) { return null; }
  }

  /// <summary>
  /// Gzip the report, shedding the OLDEST lines of the largest section until it
  /// fits under MaxPackedBytes. The tail is what explains how the tool came to
  /// be in this state — a log is worthless without its end.
  /// </summary>
  public byte[] Pack()
  {
    for (int rounds = 0; ; rounds++)
    {
      // Each round serializes and compresses the whole report again. Only sections shrink; the
      // comment, title and system list never do.
      var raw = Encoding.UTF8.GetBytes(ToJson());
      var packed = Gzip(raw);
      if (packed.Length <= MaxPackedBytes) return packed;

      var largest = Sections.Select((s, i) => (s, i)).OrderByDescending(p => p.s.Text.Length).FirstOrDefault();
      // Past 40 rounds, or when the largest section is already small, halving
      // no longer helps. Say what happened instead.
      if (largest.s is null || largest.s.Text.Length < 512 || rounds > 40)
      {
        // This final pack is returned without another size check.
        Sections.Clear();
        Sections.Add(new Section("안내", "신고가 너무 커서 칸을 뺐습니다."));
        return Gzip(Encoding.UTF8.GetBytes(ToJson()));
      }
      // Halving keeps the newest half, so 60,000 characters become 30,000 plus the omission line.
      // This changes Sections on the report itself.
      Sections[largest.i] = largest.s with { Text = Tail(largest.s.Text, largest.s.Text.Length / 2) };
    }
  }

  public static byte[] Gzip(byte[] raw)
  {
    using var ms = new MemoryStream();
    // The inner using must end before ToArray, because disposing the GZipStream writes the gzip
    // trailer. leaveOpen keeps the MemoryStream readable.
    using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.SmallestSize, leaveOpen: true))
      gz.Write(raw, 0, raw.Length);
    return ms.ToArray();
  }

  /// <summary>The END of the text, cut at a line boundary. "…(생략)" says what
  /// was dropped instead of silently beginning mid-sentence.</summary>
  public static string Tail(string text, int max)
  {
    if (text.Length <= max) return text;
    var start = text.Length - max;
    // Only when the break is close: cutting far from max would lose too much
    // of the log's end.
    var nl = text.IndexOf('\n', start);
    // Example: 10,000 characters with max 4,000 gives start 6,000, and a newline at 6,150 moves
    // start to 6,151. The marker line makes the result a little longer than max. max must not be
    // negative.
    if (nl >= 0 && nl < text.Length - 1 && nl - start < 400) start = nl + 1;
    return $"…(앞 {start:N0} 글자 생략)\n" + text[start..];
  }

  /// <summary>
  /// Replaces the profile path, the user name and the machine name, so a
  /// report does not carry them.
  /// </summary>
  [return: NotNullIfNotNull(nameof(text))]
  public static string? Scrub(string? text)
  {
    if (string.IsNullOrEmpty(text)) return text;
    // The profile is replaced first because it usually contains the user name, and replacing it
    // whole avoids a half-masked path. Paths of three characters or fewer, such as a drive root,
    // are skipped.
    var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    // A 2-letter profile root would gut every 2-char word in the report.
    if (profile.Length > 3)
      text = text.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
    // Whole words only, delimited by Unicode letters and digits: a user or
    // machine name may be an ordinary word that must not be replaced inside
    // other words.
    var user = Environment.UserName;
    if (user.Length >= 2) text = Regex.Replace(text, @"(?<![\p{L}\p{N}])" + Regex.Escape(user) + @"(?![\p{L}\p{N}])", "<user>", RegexOptions.IgnoreCase);
    var machine = Environment.MachineName;
    // Example: machine name "DESK" turns "DESK stopped" into "<pc> stopped" but leaves "DESKTOP"
    // alone.
    if (machine.Length >= 2) text = Regex.Replace(text, @"(?<![\p{L}\p{N}])" + Regex.Escape(machine) + @"(?![\p{L}\p{N}])", "<pc>", RegexOptions.IgnoreCase);
    return text;
  }

  /// <summary>
  /// The group one problem falls into: SHA-256 of tool, kind and key, lowercase
  /// hex, 12 chars. Numbers and addresses in the key are masked and whitespace
  /// is collapsed first, so one problem does not split into many groups.
  /// </summary>
  public static string MakeFingerprint(string tool, string kind, string key)
  {
    // Digits carry the varying parts (line numbers, addresses).
    var k = Regex.Replace(key ?? "", @"0x[0-9a-fA-F]+|@ ?[0-9a-fA-F]{8,}|:line \d+|\d+", "#");
    k = Regex.Replace(k, @"\s+", " ").Trim();
    return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{tool}|{kind}|{k}")))[..12].ToLowerInvariant();
  }

  /// <summary>The exception type and its first four frames by IDENTITY, not by
  /// line number — so one bug stays one group while the program keeps growing
  /// underneath it. The " in path:line N" suffix of a frame is dropped.</summary>
  public static string ExceptionKey(Exception exception)
  {
    // Wrappers say nothing about the fault; key on what they wrap.
    var inner = exception;
    while (inner is AggregateException ae && ae.InnerException is { } a) inner = a;
    while (inner is System.Reflection.TargetInvocationException ti && ti.InnerException is { } t) inner = t;
    // Only the innermost exception's frames count. AggregateException layers are peeled before
    // TargetInvocationException ones, so an AggregateException inside the latter stays. A missing
    // stack trace leaves just the type name and "|".
    var frames = (inner.StackTrace ?? "").Split('\n').Select(l => l.Trim())
      .Where(l => l.StartsWith("at ", StringComparison.Ordinal))
      .Take(4);
    return inner.GetType().FullName + "|" + string.Join("|", frames.Select(f => Regex.Replace(f, @" in .*$", "")));
  }

  static readonly JsonSerializerOptions Json = new()
  {
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    WriteIndented = true,
    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,   // Korean stays readable
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
  };
}
