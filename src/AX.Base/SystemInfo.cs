using System.Globalization;
using System.Runtime.InteropServices;

namespace AX;

/// <summary>
/// 문제를 풀 때 필요한 기계의 사실만 — 사용자 이름과 컴퓨터 이름은 넣지 않습니다.
/// </summary>
public static class SystemInfo
{
  public static List<KeyValuePair<string, string>> Collect() =>
  [
    new("운영 체제", RuntimeInformation.OSDescription),
    new("런타임", RuntimeInformation.FrameworkDescription),
    new("아키텍처", RuntimeInformation.OSArchitecture + " · 프로세스 " + RuntimeInformation.ProcessArchitecture),
    new("프로세서 수", Environment.ProcessorCount.ToString(CultureInfo.InvariantCulture)),
    new("메모리", (GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20).ToString("N0", CultureInfo.InvariantCulture) + " MB"),
    new("문화권", CultureInfo.CurrentUICulture.Name),
  ];
}
