namespace AX;

using System.IO.MemoryMappedFiles;
using System.Text;

/// <summary>
/// 단축키를 쥔 프로세스를 적어 두는 칸 — 프로세스 사이에서 나눠 쓴다.
/// </summary>
public static class HotkeyOwnerSlot
{
    /// <summary>
    /// The 64-byte slot holds the pid as a 32-bit int at offset 0 and the tool name as ASCII in the
    /// 32 bytes from offset 4.
    /// </summary>
    private const int Size = 64;
    /// <summary>
    /// Every process sharing the slot must build this same name, so the AX_HOTKEY_SCOPE value and
    /// ToolScope.Suffix have to match. The Local\ prefix keeps it within the session.
    /// </summary>
    private static readonly string MapName = $"Local\\AX.HotkeyOwner{Environment.GetEnvironmentVariable("AX_HOTKEY_SCOPE")}{ToolScope.Suffix}";
    private static MemoryMappedFile _map;

    /// <summary>단축키를 쥔 프로세스에 닿는 파이프 이름</summary>
    public static string PipeName =>
        $"AX.HotkeyOwner{Environment.GetEnvironmentVariable("AX_HOTKEY_SCOPE")}{ToolScope.Suffix}.{ToolClient.SessionId}";

    private static MemoryMappedViewAccessor Open()
    {
        _map ??= MemoryMappedFile.CreateOrOpen(MapName, Size);
        return _map.CreateViewAccessor(0, Size);
    }

    /// <summary>쥔 프로세스의 pid와 도구 이름 — 비어 있으면 pid가 0이다</summary>
    public static (int Pid, string Tool) Read()
    {
        using MemoryMappedViewAccessor m = Open();
        int pid = m.ReadInt32(0);
        byte[] b = new byte[32];
        m.ReadArray(4, b, 0, b.Length);
        string tool = Encoding.ASCII.GetString(b).TrimEnd('\0');
        return (pid, tool);
    }

    /// <summary>이 pid가 쥔다 — 도구 이름은 31자까지만 적는다</summary>
    public static void Write(int pid, string tool)
    {
        using MemoryMappedViewAccessor m = Open();
        m.Write(0, pid);
        byte[] b = new byte[32];
        // At most 31 bytes keeps a trailing zero for Read to trim. All 32 bytes are written, so a
        // shorter name clears what was left of a longer one.
        Encoding.ASCII.GetBytes(tool.Length > 31 ? tool[..31] : tool).CopyTo(b, 0);
        m.WriteArray(4, b, 0, b.Length);
    }

    /// <summary>Dispose — 뮤텍스를 푼다</summary>
    private sealed class Held(Mutex mutex) : IDisposable
    {
        private Mutex _mutex = mutex;
        public void Dispose()
        {
            // The swap makes a second Dispose return at once instead of releasing twice.
            if (Interlocked.Exchange(ref _mutex, null) is not { } m)
            {
                return;
            }
            try
            { m.ReleaseMutex(); }
            catch (ApplicationException)
            { } // 주인이 아니었다 — 기다림이 시간을 넘겼을 수 있다
            m.Dispose();
        }
    }

    /// <summary>
    /// 쥔다 — 읽고 넣는 두 걸음을 하나로 묶는다. <br/>
    /// 이름 붙인 뮤텍스라 프로세스가 달라도 줄을 선다. 3초를 기다려도 안 되면 그냥 돌아간다.
    /// </summary>
    public static IDisposable Claim()
    {
        var mutex = new Mutex(false, MapName + ".Claim");
        // The wait result is not checked. After a timeout Claim still returns, and the failed
        // release is caught in Held.
        try
        { mutex.WaitOne(TimeSpan.FromSeconds(3)); }
        catch (AbandonedMutexException)
        { } // 쥔 채 죽은 쪽이 있었다 — 지금 들어온 쪽이 쥔 것이다
        return new Held(mutex);
    }
}
