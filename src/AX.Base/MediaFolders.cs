using System.Text.RegularExpressions;

namespace AX;

/// <summary>
/// The files a tool opens and a folder it lists — one rule, so AX.Edit,
/// AX.Shot, AX.Subs and Q cannot drift apart the way their private copies did.
///
/// These are the multimedia extensions, not a picture library. Opening a
/// .bmp, .pdf or .jpg by mistake wastes a read of a disk that may still be
/// recovering. RAW photos and layered/vector art are not listed either: this
/// suite works on motion, audio, screen stills and subtitles.
/// </summary>
public static class MediaFolders
{
  public const string ShotPathsFormat = "AX.Shot.Paths";

  /// <summary>
  /// IsProject compares against this ignoring case, so "clip.AXE" counts as a project too.
  /// </summary>
  public const string ProjectExtension = ".axe";

  /// <summary>Video a tool will decode.</summary>
  public static readonly string[] VideoExtensions = MediaKinds.Extensions("editVideo").ToArray();

  /// <summary>
  /// Video a tool shows in a folder listing. This is wider than VideoExtensions
  /// on purpose: listing only OPENS a file when the user chooses it.
  /// </summary>
  public static readonly string[] ListedVideoExtensions = MediaKinds.Extensions("listedVideo").ToArray();

  /// <summary>Still images AX can show next to video.</summary>
  public static readonly string[] ListedImageExtensions = MediaKinds.Extensions("image").ToArray();

  /// <summary>Audio a tool can route or play without video.</summary>
  public static readonly string[] AudioExtensions = MediaKinds.Extensions("audio").ToArray();

  /// <summary>Is this file one AX can edit at all?</summary>
  public static bool IsVideo(string path) =>
    VideoExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

  /// <summary>Shown next to video, but not necessarily decodable by every tool.</summary>
  public static bool IsListedVideo(string path) =>
    ListedVideoExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

  public static bool IsImage(string path) =>
    ListedImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

  /// <summary>Audio a tool recognises.</summary>
  public static bool IsAudio(string path) =>
    AudioExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

  /// <summary>"*.mp4;*.mkv" — shape a FilePicker Filter expects.</summary>
  public static string FilterPattern(IEnumerable<string> extensions) =>
    string.Join(";", extensions.Select(e => "*" + e));

  /// <summary>
  /// The file a tool keeps beside a video: "clip.mp4" -> "clip.mp4.captions.json".
  /// Kept next to the media because that is what people already do when they
  /// share a video, and it is one less place to lose the file.
  /// </summary>
  public static string CaptionsPathFor(string video) => video + ".captions.json";

  /// <summary>
  /// AX.Edit's previous version of an opened project / video.
  /// Lives BESIDE the file, exactly like captions, and for the same reason:
  /// stashing work in %APPDATA% would not follow the video when the folder is
  /// shared or moved.
  ///   parts.mp4       -> parts.mp4.prev
  ///   parts.mp4.axe   -> parts.mp4.axe.prev
  /// Appending ".prev" (rather than swapping ".prev.mp4" in) keeps it obvious
  /// that this is a backup and not a browsable version of the project.
  /// </summary>
  public static string PreviousPathFor(string project) => project + ".prev";

  /// <summary>
  /// Is <paramref name="candidate"/> a subtitle for <paramref name="mediaName"/>?
  /// "show.mkv" &lt;- "show.srt", "show.en.ass", "show.ko.vtt", "show.zh-Hant.srt".
  ///
  /// The subtitle's name starts with the video's name and then a DOT. That
  /// second character is the whole point: "Game Night.mkv" must not take
  /// "Game Nights.srt" as its subtitle.
  ///
  /// The text between the two names must ALSO look like a language or a region
  /// tag (two or three letters, optionally followed by "-" parts), so that
  /// "series-cast.srt" or "series.review.srt" beside "series.mkv" are not read
  /// as its subtitles.
  /// </summary>
  public static bool IsSubtitleOf(string mediaName, string candidate)
  {
    // Worked example: for media "show.mkv" the stem is "show". Candidate "show.en.ass" passes the
    // prefix test, and its name without extension, "show.en", leaves ".en" as the rest.
    var stem = Path.GetFileNameWithoutExtension(mediaName);
    var name = Path.GetFileName(candidate);
    if (!MediaKinds.Has("subtitle", name) ||
        !name.StartsWith(stem + ".", StringComparison.OrdinalIgnoreCase))
      return false;
    // Slicing at stem.Length cannot run past the end, because the prefix test guarantees the name
    // without its extension is at least the stem. "show.srt" leaves an empty rest, which is a
    // plain subtitle.
    var rest = Path.GetFileNameWithoutExtension(name)[stem.Length..];
    return rest.Length == 0 || Regex.IsMatch(rest, @"^\.[A-Za-z]{2,3}(-[A-Za-z0-9]+)*$");
  }

  /// <summary>
  /// Everything a tool keeps beside one file, that has to travel with it when
  /// the file is renamed, moved or deleted:
  ///   - its captions, and for a project also its .prev backup
  ///   - for a video or audio file, its subtitles
  ///
  /// <paramref name="names"/> is the folder's own listing when the caller just
  /// read it. Null lists the folder here.
  /// </summary>
  public static List<string> Companions(string file, IEnumerable<string>? names = null)
  {
    // GetFullPath resolves a bare name against the current directory. The empty fallback covers a
    // root path, which has no parent.
    var dir = Path.GetDirectoryName(Path.GetFullPath(file)) ?? "";
    var name = Path.GetFileName(file);
    var found = new List<string>();

    // A read genuinely can fail: the folder was deleted under the app, or the
    // volume disconnected, between picking the file and acting on it.
    IEnumerable<string> listing;
    try
    {
      // With a caller's listing, only its file names are used and the disk is not read. Otherwise
      // only names matching "stem.*" are fetched, which is enough because every companion begins
      // with the stem.
      listing = names != null
        ? names.Select(Path.GetFileName).OfType<string>()
        : Directory.EnumerateFiles(dir, Path.GetFileNameWithoutExtension(name) + ".*")
                   .Select(Path.GetFileName).OfType<string>();
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
    { listing = []; }

    // Subtitles are looked for only beside playable or audio files. Names that differ only in case
    // add a single path.
    if (IsMedia(name))
      foreach (var n in listing.Distinct(StringComparer.OrdinalIgnoreCase))
        if (IsSubtitleOf(name, n)) found.Add(Path.Combine(dir, n));

    // Captions sit beside any file; a project also has its ".prev" backup.
    string[] beside = IsProject(name)
      ? [CaptionsPathFor(name), PreviousPathFor(name)]
      : [CaptionsPathFor(name)];

    foreach (var n in beside)
    {
      var p = Path.Combine(dir, n);
      // A caller's listing is trusted over the disk, so a captions or .prev file missing from it
      // is not reported. For example, "parts.mp4.axe" checks "parts.mp4.axe.captions.json" and
      // "parts.mp4.axe.prev".
      if (names != null
        ? listing.Contains(n, StringComparer.OrdinalIgnoreCase)
        : File.Exists(p)) found.Add(p);
    }
    return found;
  }

  /// <summary>
  /// What a delete takes with the file: its companions, except subtitles when
  /// another media or image file shares the same stem — those may belong to it.
  /// </summary>
  public static List<string> CompanionsForDelete(string file)
  {
    return WithoutSharedStem(file, Companions(file));
  }

  private static bool IsMedia(string name) =>
    MediaKinds.Has("playable", name) || MediaKinds.Has("audio", name);

  /// <summary>
  /// Example: deleting "show.mkv" while "show.mp4" or "show.png" sits beside it keeps "show.srt".
  /// Captions and .prev are named after the full file name, so they are never removed here.
  /// </summary>
  private static List<string> WithoutSharedStem(string file, List<string> found)
  {
    var dir = Path.GetDirectoryName(Path.GetFullPath(file)) ?? "";
    var stem = Path.GetFileNameWithoutExtension(file);
    bool shared;
    // If the folder cannot be listed, the stem counts as shared, so subtitles stay on disk rather
    // than going with the file.
    try
    {
      // Only another media or image file with exactly this stem counts as a
      // sharer; subtitles and other files beside it do not.
      shared = Directory.EnumerateFiles(dir, stem + ".*").Any(f =>
        !string.Equals(Path.GetFileName(f), Path.GetFileName(file), StringComparison.OrdinalIgnoreCase) &&
        string.Equals(Path.GetFileNameWithoutExtension(f), stem, StringComparison.OrdinalIgnoreCase) &&
        (IsMedia(f) || MediaKinds.Has("image", f)));
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
    { shared = true; }
    if (shared) found.RemoveAll(f => MediaKinds.Has("subtitle", f));
    return found;
  }

  /// <summary>
  /// The path a companion has when its file is renamed or moved.
  /// It keeps its own tail after the file's name, or after the file's stem
  /// when it was named after the stem:
  ///   clip.en.ass  -->  show.en.ass
  ///   clip.mp4.captions.json -->  show.mp4.captions.json
  /// </summary>
  public static string CompanionTarget(string from, string to, string companion)
  {
    var oldBase = Path.GetFileName(from);
    var newBase = Path.GetFileName(to);
    var cname = Path.GetFileName(companion);

    // Captions and .prev start with the full old name and swap it whole; subtitles start only with
    // the old stem and swap that. Renaming "clip.mp4" to "show.mkv" turns "clip.mp4.captions.json"
    // into "show.mkv.captions.json" and "clip.en.ass" into "show.en.ass". The companion must begin
    // with one or the other.
    var renamed = cname.StartsWith(oldBase, StringComparison.OrdinalIgnoreCase)
      ? newBase + cname[oldBase.Length..]
      : Path.GetFileNameWithoutExtension(newBase) + cname[Path.GetFileNameWithoutExtension(oldBase).Length..];

    // The target sits in the destination's folder, so a move to another folder carries the
    // companions along.
    return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(to)) ?? "", renamed);
  }

  /// <summary>Move a file's companions along with it (rename or folder move).</summary>
  /// <param name="companions">
  /// The companions to move, when the caller has already listed them; absent,
  /// the folder is listed here.
  /// </param>
  /// <returns>How many companions could NOT be moved.</returns>
  public static int MoveCompanions(string from, string to, IEnumerable<string>? companions = null)
  {
    int kept = 0;
    // A caller's sequence is materialized before the first move. By default, subtitles shared with
    // another file of the same stem stay behind.
    foreach (var c in (companions ?? WithoutSharedStem(from, Companions(from))).ToList())
    {
      var dest = CompanionTarget(from, to, c);
      try
      {
        // An OCCUPIED target is skipped, not moved over. A target that differs
        // only by case is the companion itself on a case-insensitive volume, so
        // it is moved (renamed) rather than counted as occupied.
        if (string.Equals(c, dest, StringComparison.Ordinal)) continue; // unchanged
        if (!string.Equals(c, dest, StringComparison.OrdinalIgnoreCase) && File.Exists(dest)) { kept++; continue; }
        // File.Move does not overwrite. A target that appears after the check throws IOException
        // and is counted as kept.
        File.Move(c, dest);
      }
      catch (Exception e) when (e is IOException or UnauthorizedAccessException)
      // Another tool may hold the companion open.
      { kept++; }
    }
    return kept;
  }

  /// <summary>An AX project. Same footprint rule as VideoExtensions:
  /// the places that list their kind get one definition, not five copies.</summary>
  public static bool IsProject(string path) =>
    string.Equals(Path.GetExtension(path), ProjectExtension, StringComparison.OrdinalIgnoreCase);

  /// <summary>What a listing should offer: a video this suite can decode,
  /// or a project it can rebuild.</summary>
  public static bool IsEditable(string path) => IsVideo(path) || IsProject(path);

  /// <summary>
  /// The folders inside <paramref name="folder"/>, hidden/system ones left out,
  /// sorted by name regardless of case.
  /// </summary>
  public static IEnumerable<DirectoryInfo> Subfolders(string folder)
  {
    DirectoryInfo[] dirs;
    // An unreadable folder is normal here: a subfolder can vanish between the
    // listing and the expand, and C:\System Volume Information is simply denied.
    try { dirs = new DirectoryInfo(folder).GetDirectories(); }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    { return []; }

    // The listing is already in memory here, so filtering and sorting do no I/O. The order is
    // ordinal ignoring case, not culture-aware.
    return dirs
      .Where(d => (d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
      .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase);
  }

  /// <summary>
  /// How many videos a folder holds.
  ///
  /// Cheap: only the names are looked at, no file is opened.
  /// Non-recursive, as everywhere else: a folder is one shelf.
  /// </summary>
  public static int CountVideos(string folder)
  {
    // The work files a player has in flight are not videos; counting them made
    // a folder look fuller than it is.
    try
    {
      // Count drains the lazy enumeration inside the try, so a folder that fails partway also
      // gives 0.
      return new DirectoryInfo(folder).EnumerateFiles()
        .Count(f => IsVideo(f.Name) && !WorkFiles.IsWorkFile(f.Name));
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    { return 0; }
  }

  /// <summary>
  /// "새 폴더", "새 폴더 2", ... — the first name that is not taken.
  ///
  /// Asks the DISK, never an in-memory list: a folder made outside this app
  /// would otherwise be handed the same name again.
  /// </summary>
  public static string NextFolderName(string parent, string stem = "새 폴더")
  {
    for (int i = 1; i <= 999; i++)
    {
      // The first try is the bare stem and numbering starts at 2, so "새 폴더 1" is never produced.
      var candidate = i == 1 ? stem : $"{stem} {i}";
      if (!Directory.Exists(Path.Combine(parent, candidate))) return candidate;
    }
    // Past "stem 999" the local time is appended instead, for example "새 폴더 142305".
    return stem + " " + DateTime.Now.ToString("HHmmss");
  }

  /// <summary>
  /// Why <paramref name="name"/> is not a usable file or folder NAME, or null if it is.
  /// </summary>
  public static string? WhyNotAName(string? name)
  {
    // The checks run in order and the first failure is the message. The blank check also lets name
    // be treated as non-null below.
    if (string.IsNullOrWhiteSpace(name)) return "이름을 적어 주세요.";

    if (name.Trim() != name)
      return "이름 앞뒤의 빈칸은 쓸 수 없습니다.";
    if (name.EndsWith('.'))
      return "이름 끝에 점은 쓸 수 없습니다."; // "foo." and "foo" are the same folder on Windows

    // The invalid characters come from the running platform, and each is listed once: "a:b:c"
    // reports ":" a single time on Windows.
    var bad = name.Where(Path.GetInvalidFileNameChars().Contains).Distinct().ToArray();
    if (bad.Length != 0)
      return "다음 글자는 쓸 수 없습니다 · " + string.Join(" ", bad.Select(
        c => c == ' ' ? "빈칸" : c.ToString()));

    // Far longer than any title.
    return name.Length > 120 ? "이름이 너무 깁니다." : null;
  }

  /// <summary>Is <paramref name="maybeChild"/> <paramref name="folder"/> itself, or inside it?</summary>
  public static bool IsInside(string folder, string maybeChild)
  {
    // Trailing separators are trimmed so "C:\A\" equals "C:\A". The separator appended before
    // StartsWith keeps "C:\AB" from counting as inside "C:\A". A drive root trims to "C:", so it
    // contains everything on that drive.
    var folderFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
    var child = Path.GetFullPath(maybeChild).TrimEnd(Path.DirectorySeparatorChar);
    return child.Equals(folderFull, StringComparison.OrdinalIgnoreCase) ||
           child.StartsWith(folderFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// <paramref name="name"/> in <paramref name="folder"/>, with " (2)" appended
  /// instead of overwriting — for a drop, where "Untitled 3.mkv" makes no sense
  /// to the person who dragged it.
  /// </summary>
  public static string FreePath(string folder, string name)
  {
    var stem = Path.GetFileNameWithoutExtension(name);
    var ext = Path.GetExtension(name);
    var path = Path.Combine(folder, name);
    // An existing folder blocks a name just as a file does. If "clip.mp4" is taken, the next tries
    // are "clip (2).mp4" and "clip (3).mp4". "a.b.mkv" becomes "a.b (2).mkv".
    for (int i = 2; File.Exists(path) || Directory.Exists(path); i++)
    {
      // After "(999)", the time to the millisecond is appended instead, for example "clip
      // 142305123.mp4".
      if (i > 999) return Path.Combine(folder, $"{stem} {DateTime.Now:HHmmssfff}{ext}");
      path = Path.Combine(folder, $"{stem} ({i}){ext}");
    }
    return path;
  }
}
