namespace AX;

/// <summary>반쯤 쓴 파일이 남지 않게 씁니다 — 같은 폴더의 임시 파일에 쓰고 한 번에 바꿔 끼웁니다</summary>
public static class AtomicFile
{
    /// <summary>읽는 쪽은 옛 파일이나 새 파일을 볼 뿐, 절반을 보지 않습니다</summary>
    /// <param name="createFolder">폴더가 없으면 먼저 만듭니다 — 첫 실행에는 폴더가 없습니다</param>
    public static void Write(string path, byte[] bytes, bool createFolder)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        if (createFolder) Directory.CreateDirectory(folder);
        var temp = Path.Combine(folder, Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(true);
            }
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            try { File.Delete(temp); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }
}
