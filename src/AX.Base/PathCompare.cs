namespace AX;

/// <summary>
/// Are two paths the same FILE.
///
/// One definition, so AX.Edit's one-video-one-editor rule and AX.Play's
/// recent-video ranking cannot drift apart.
/// </summary>
public static class PathCompare
{
  /// <summary>Case-insensitive. False when either path is empty or is not a
  /// valid path.</summary>
  public static bool Same(string a, string b)
  {
    if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
    // Relative paths resolve against the current directory, so "a.mp4" and ".\a.mp4" match. Links
    // are not followed.
    try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
    catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
    { return false; }
  }
}
