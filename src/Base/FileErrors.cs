/*
 * Turns a file exception into a short Korean message for the user: known types and HResult codes
 * map to fixed texts, and anything else falls back to the exception's own message.
 */
using System.IO;

namespace AX;

public static class FileErrors{
    /// <summary>
    /// The type arms come before the IOException arms, so subclasses such as FileNotFoundException
    /// get their own text.
    /// </summary>
    public static string Describe(Exception ex)=>ex switch{
        FileNotFoundException e=>"파일이 없습니다"+Name(e.FileName),
        DirectoryNotFoundException=>"폴더가 없습니다",
        UnauthorizedAccessException=>"권한이 없습니다(읽기 전용 · 보호된 폴더 · 다른 사용자의 파일)",
        PathTooLongException=>"경로가 너무 깁니다",
        IOException{HResult:SharingViolation or LockViolation}=>"다른 프로그램이 쓰고 있습니다 · 닫고 다시 해 보세요",
        IOException{HResult:DiskFull or HandleDiskFull}=>"디스크 공간이 부족합니다",
        _=>ex.Message,
    };

    /// <summary>
    /// "C:\a\b.txt" gives " · b.txt"; null or empty gives no suffix.
    /// </summary>
    private static string Name(string? path)=>string.IsNullOrEmpty(path)?"":" · "+Path.GetFileName(path);
    /// COR_E_SHARING_VIOLATION · COR_E_LOCK_VIOLATION.
    private const int SharingViolation=unchecked((int)0x80070020);
    private const int LockViolation=unchecked((int)0x80070021);
    /// ERROR_DISK_FULL · ERROR_HANDLE_DISK_FULL.
    private const int DiskFull=unchecked((int)0x80070070);
    private const int HandleDiskFull=unchecked((int)0x80070027);
}
