using System.Runtime.InteropServices;

using System.Diagnostics;

namespace AX;

/// <summary>
/// 셸 — 파일을 기본 프로그램으로 열고, 탐색기에서 고르게 한다.
///
/// 열기는 확장자 목록이 아니라 Windows 에 맡긴다 — 연결이 없으면 Windows 가
/// "어떤 프로그램으로 열까요?"를 물어준다. 선택한 파일은 그 파일을 가진
/// 폴더마다 탐색기에서 고르게 한다.
///
/// 새 파일을 만들지는 않는다 — 있는 파일을 가리키기만 한다.
/// </summary>
public static class ShellReveal
{
    [DllImport("shell32.dll", SetLastError = false, CharSet = CharSet.Unicode)]
    private static extern nint ILCreateFromPathW(string path);

    [DllImport("shell32.dll")]
    private static extern void ILFree(nint item);

    [DllImport("shell32.dll", SetLastError = false)]
    private static extern nint ILFindLastID(nint item);

    [DllImport("shell32.dll")]
    private static extern int SHOpenFolderAndSelectItems(nint folder, uint count, nint[] items, uint flags);

    /// <summary>
    /// 파일을 Windows 의 기본 프로그램으로 연다 — 확장자 목록을 두지 않는다.
    ///
    /// 처리할 연결이 없으면 Windows 가 연결할 프로그램을 묻는다 — 목록에 없는
    /// 형식을 추측으로 우리 편집기에 맡기면 안 된다.
    /// </summary>
    public static string? OpenDefault(string path)
    {
        if (!File.Exists(path)) return "파일이 없습니다 · " + path;
        try
        {
            // UseShellExecute 를 넘기지 않으면 .NET 은 대상을 연결된 프로그램이
            // 아니라 실행 파일로 본다.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
            return null;
        }
        catch (Exception x) when (x is System.ComponentModel.Win32Exception
            or InvalidOperationException)
        {
            return "기본 프로그램으로 열지 못했습니다 · " + x.Message;
        }
    }

    /// <summary>
    /// 파일을 탐색기에서 고르게 한다.
    /// 폴더는 그 폴더를 연다 — 폴더는 파일이 아니라 고르는 대신 여는 것이다.
    /// 여러 파일은 한 폴더의 것마다 한 번씩 고른다.
    /// </summary>
    public static string? Reveal(IEnumerable<string> paths)
    {
        var all = paths.Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (all.Count == 0) return "열 대상이 없습니다";
        string? err = null;
        foreach (var folder in all.Where(Directory.Exists))
            try { Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true })?.Dispose(); }
            catch (Exception x) { err = "탐색기를 열지 못했습니다 · " + x.Message; }
        var files = all.Where(File.Exists).ToList();
        if (files.Count == 0)
            return all.All(p => !Directory.Exists(p)) ? "파일을 찾을 수 없습니다" : err;
        foreach (var group in files.GroupBy(f => Path.GetDirectoryName(f) ?? "",
                                            StringComparer.OrdinalIgnoreCase))
            err = Select(group.Key, group.ToList()) ?? err;
        return err;
    }

    private static string? Select(string folder, IReadOnlyList<string> files)
    {
        var folderItem = ILCreateFromPathW(folder);
        if (folderItem == nint.Zero) return "탐색기를 열지 못했습니다";
        // Paths the shell cannot resolve are dropped, so the count passed may be smaller than
        // files, and zero if none resolve.
        var items = files.Select(ILCreateFromPathW).Where(p => p != nint.Zero).ToArray();
        try
        {
            // The child IDs point inside the PIDLs held in items and are not allocated on their
            // own. So only items are freed, and only after the call has used them.
            var children = items.Select(ILFindLastID).ToArray();
            int hr = SHOpenFolderAndSelectItems(folderItem, (uint)children.Length, children, 0);
            return hr == 0 ? null : $"탐색기를 열지 못했습니다 (0x{hr:X8})";
        }
        finally
        {
            foreach (var item in items) ILFree(item);
            ILFree(folderItem);
        }
    }
}
