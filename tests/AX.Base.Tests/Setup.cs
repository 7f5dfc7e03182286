using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AX.Tests;

/// 시험마다 따로 쓰는 폴더와 환경 — 설정 · 로그 · 도구 이름을 이 실행의 것으로 묶는다.
static class Setup
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "ax-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("AX_SETTINGS_DIR", Path.Combine(Root, "settings"));
        Environment.SetEnvironmentVariable("AX_LOG_DIR", Path.Combine(Root, "logs"));
        Environment.SetEnvironmentVariable("AX_TOOL_SCOPE", "-t" + Environment.ProcessId);
    }

    /// 새 폴더 — 이름마다 파일 하나를 만든다.
    public static string Folder(params string[] files)
    {
        var dir = Path.Combine(Root, Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        foreach (var f in files) File.WriteAllText(Path.Combine(dir, f), f);
        return dir;
    }

    [DllImport("libc")] static extern int dup(int fd);
    [DllImport("libc")] static extern int dup2(int fd, int to);
    [DllImport("libc")] static extern int close(int fd);

    /// 대역이 표준 출력에 적은 것 — 그동안 1번 출력을 파일로 돌린다.
    public static string NativeOutput(Action action)
    {
        var file = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".out");
        using (var stream = new FileStream(file, FileMode.CreateNew))
        {
            var saved = dup(1);
            dup2((int)stream.SafeFileHandle.DangerousGetHandle(), 1);
            try { action(); }
            finally { dup2(saved, 1); close(saved); }
        }
        return File.ReadAllText(file);
    }

    /// 조건이 설 때까지 기다린다 — 파이프 · 감시 · 자식 프로세스는 곧바로 답하지 않는다.
    public static bool Eventually(Func<bool> done, int ms = 5000)
    {
        for (var waited = 0; !done(); waited += 50)
        {
            if (waited > ms) return false;
            Thread.Sleep(50);
        }
        return true;
    }
}
