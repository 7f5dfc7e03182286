namespace AX;

/// <summary>
/// 플레이어가 아직 쓰고 있는 작업 파일 — "~"로 시작하는 이름은 쓰는 중인 파일입니다.
/// </summary>
public static class WorkFiles
{
  public static bool IsWorkFile(string name) => Path.GetFileName(name).StartsWith('~');
}
