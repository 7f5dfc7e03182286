using System.Text;
using System.Text.Json;

namespace AX;

public static partial class ProblemReports
{
    /// <summary>보내지 못한 묶음을 pending 폴더에 남깁니다 — 다음에 Pending() 이 찾습니다</summary>
    public static void SavePending(ProblemReport report)
    {
        lock (Gate)
            AtomicFile.Write(Path.Combine(PendingFolder, report.Id + ".json"), Encoding.UTF8.GetBytes(report.ToJson()), true);
    }

    /// <summary>올린 묶음을 handled.json 에 적습니다 — IsHandled 가 이 열쇠를 찾습니다</summary>
    private static void MarkHandled(ProblemReport report)
    {
        lock (Gate)
        {
            var handled = ReadHandled();
            handled[HandledKey(report)] = DateTime.UtcNow.ToString("O");
            AtomicFile.Write(HandledPath, JsonSerializer.SerializeToUtf8Bytes(handled), true);
        }
    }

    /// <summary>handled.json 의 열쇠 — 적는 쪽과 찾는 쪽이 같은 규칙을 씁니다</summary>
    private static string HandledKey(ProblemReport report) => report.Tool + "|" + report.Version + "|" + report.Fingerprint;
}
