namespace AX;

/// <summary>
/// The files a player still has in flight: a name beginning with "~" is a
/// file that is still being written.
/// </summary>
public static class WorkFiles
{
  public static bool IsWorkFile(string name) => Path.GetFileName(name).StartsWith('~');
}
