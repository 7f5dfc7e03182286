namespace AX;

using System.Runtime.InteropServices;

/// <summary>
/// 모든 창에 한 번에 알린다.
/// </summary>
public static partial class ToolSignal
{
    /// <summary>두 실행 파일이 같은 이름을 쓰도록 — 이름을 달리하면 한쪽이 보내고 다른 쪽이 듣지 않는다</summary>
    public static int Message => message ??= RegisterWindowMessage("AX.State");
    /// <summary>
    /// The id is registered once per process. The same string gives the same id in every process of
    /// the session, which is how they agree.
    /// </summary>
    static int? message;

    static partial class NativeMethods
    {
        [LibraryImport("user32.dll", EntryPoint = "PostMessageW", StringMarshalling = StringMarshalling.Utf16)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static partial bool PostMessage(nint hwnd, int msg, nint wParam, nint lParam);
    }

    [LibraryImport("user32.dll", EntryPoint = "RegisterWindowMessageW", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int RegisterWindowMessage(string name);

    /// <summary>같은 프로세스 안에서 듣는다</summary>
    public static event Action<ToolSignalKind> Posted;

    /// <summary>알린다 — 같은 프로세스에는 <see cref="Posted"/>로, 다른 창에는 창 메시지로</summary>
    public static void Post(ToolSignalKind kind)
    {
        Posted?.Invoke(kind);
        // 모든 최상위 창에 보낸다 — lParam은 보낸 프로세스의 pid
        try
        { NativeMethods.PostMessage(new IntPtr(0xFFFF), Message, (IntPtr)kind, Environment.ProcessId); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        { }  // 윈도우가 아니다 — 조용히 넘어간다
    }
}

/// <summary>알리는 상태 — 녹화(<see cref="ToolState.HoldRecording"/>) · 설정(<c>SettingsBook.Changed</c>)</summary>
public enum ToolSignalKind
{
    /// <summary>
    /// The value travels as wParam, so both executables must keep the same member order.
    /// </summary>
    Recording,
    Settings,
}
