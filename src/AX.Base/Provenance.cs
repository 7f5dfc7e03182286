using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace AX;

/// <summary>
/// Which build ran, to put in a bug report — so "it lost my work" can be tied
/// to a commit instead of a date.
///
/// The version and channel come from the <c>sq.version</c> manifest beside the
/// program when there is one; the commit comes from <c>BUILD.txt</c>.
/// </summary>
public static class BuildInfo
{
  /// <summary>
  /// Channel names. A manifest without a channel reads as the normal "win"
  /// channel.
  /// </summary>
  public const string BetaChannel = "beta";
  /// <summary>
  /// Channel reports "dev" whenever dev.mode exists, whatever the manifest says. IsBeta reads only
  /// the manifest, so a dev build can also be beta.
  /// </summary>
  public const string DevChannel = "dev";

  /// <summary>
  /// The manifest's version, or the assembly's own when there is no manifest.
  /// </summary>
  public static string Version => Installed.Value?.Version ?? AssemblyVersion;

  public static string? Channel => IsDev ? DevChannel : Installed.Value?.Channel;

  /// <summary>True when the manifest names the beta channel.</summary>
  public static bool IsBeta =>
    string.Equals(Installed.Value?.Channel, BetaChannel, StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// The manifest is read once, on first use, and kept for the life of the process. A manifest
  /// replaced while running is not seen.
  /// </summary>
  private static readonly Lazy<(string Version, string Channel)?> Installed =
    new(() => ReadManifest(Path.Combine(AppContext.BaseDirectory, "sq.version")));

  /// <summary>The loaded assembly's own version, used when no manifest is
  /// shipped.</summary>
  private static string AssemblyVersion
  {
    get
    {
      var version = (Assembly.GetEntryAssembly() ?? typeof(BuildInfo).Assembly).GetName().Version;
      return version is null ? "?" : $"{version.Major}.{version.Minor}.{version.Build}";
    }
  }

  /// <summary>
  /// The version and channel from a manifest's metadata element, or null when
  /// the file is missing, unreadable, malformed or names no version. Only
  /// these expected failures are caught; anything else is a real bug.
  /// </summary>
  public static (string Version, string Channel)? ReadManifest(string path)
  {
    try
    {
      if (!File.Exists(path)) return null;
      var doc = XDocument.Load(path);
      // Elements are matched by local name, so a namespace does not matter. version and channel
      // must be direct children of the first metadata element.
      var meta = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "metadata");
      var version = meta?.Elements().FirstOrDefault(e => e.Name.LocalName == "version")?.Value.Trim();
      if (string.IsNullOrEmpty(version)) return null;
      // meta cannot be null here, because a non-empty version came from it.
      var channel = meta!.Elements().FirstOrDefault(e => e.Name.LocalName == "channel")?.Value.Trim();
      // A missing or empty channel is the normal channel.
      return (version!, string.IsNullOrEmpty(channel) ? "win" : channel);
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Xml.XmlException)
    { return null; }
  }

  /// <summary>The commit recorded at build time, or null when this copy
  /// had no build stamp.</summary>
  public static string? Commit
  {
    get
    {
      try
      {
        var path = Path.Combine(AppContext.BaseDirectory, "BUILD.txt");
        if (!File.Exists(path)) return null;
        // This reads the disk on every access. The first line starting with "commit=" wins, and an
        // empty value gives an empty string, not null.
        foreach (var line in File.ReadAllLines(path))
          if (line.StartsWith("commit=", StringComparison.Ordinal)) return line["commit=".Length..].Trim();
      }
      // Another process can own the file during an update; the stamp is context.
      catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
      return null;
    }
  }

  /// <summary>True when this is a development build, marked by a dev.mode file
  /// beside the program.</summary>
  public static bool IsDev { get; }
    = File.Exists(Path.Combine(AppContext.BaseDirectory, "dev.mode"));
}
