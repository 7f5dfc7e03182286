using System.IO;

namespace AX;

/// 적을 때는 같은 폴더의 파일로 쓰고 덮어쓰기 이름으로 바꾸니 읽는 쪽이 파일을 절반만 보는 일이 없다.
public static class LastTool{
    public const string FileName="last-tool.txt";
    public const string Fallback="axe";
    public static string FilePath=>Path.Combine(SettingsFolder.Default,FileName);

    /// 없거나 읽히지 않거나 적힌 값이 비었거나 너무 길면 null.
    public static string? Read(){
        try{
            var path=FilePath;
            if(!File.Exists(path))return null;
            var id=File.ReadAllText(path).Trim();
            // After trimming, the value must be 1 to 32 characters long. It is returned in lower
            // case, and anything else gives null.
            return id.Length is>0 and<=32?id.ToLowerInvariant():null;
        }catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){
            return null;
        }
    }

    /// 빈 문자열이나 설정 폴더를 만들 수 없는 경우는 도구를 띄우는 일을 막지 않는다.
    public static void Write(string id){
        if(string.IsNullOrWhiteSpace(id))return;
        id=id.Trim().ToLowerInvariant();
        string? temp=null;
        try{
            // An unchanged value is not rewritten, so repeated launches of the same tool skip the
            // write.
            if(Read()==id)return;
            var path=FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The temporary name includes the pid so two processes writing at once do not share a
            // temporary file.
            temp=path+"."+Environment.ProcessId+".tmp";
            File.WriteAllText(temp,id);
            File.Move(temp,path,overwrite:true);
        }catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){
            CrashGuard.Log("last-tool",ex);
            // On failure, any temporary file that was left behind is removed.
            try{if(temp!=null)File.Delete(temp);}catch(Exception cleanup) when(cleanup is IOException or UnauthorizedAccessException){}
        }
    }

    public static ToolInfo? Choose(){
        // The order is the last tool, then the fallback, then the first tool in ToolTable.All
        // whose exe exists. If none exists, the result is null.
        foreach(var id in new[]{Read(),Fallback}){
            if(id==null)continue;
            var tool=ToolTable.Find(id);
            // A tool counts only if the table knows it and its exe is on disk.
            if(tool!=null&&File.Exists(ToolTable.ExePath(tool)))return tool;
        }
        return ToolTable.All.FirstOrDefault(t=>File.Exists(ToolTable.ExePath(t)));
    }
}
