using System.IO;
using System.Reflection;
using System.Text;

namespace AX;

public static class CrashGuard{
    private static readonly object Gate=new();
    private static readonly List<(string Name,Action<string> Run)> Emergency=[];
    private static int _running;
    public const string LogFolderName="logs";
    /// <summary>
    /// This is computed once when the type loads, so AX_LOG_DIR is read only at that moment.
    /// </summary>
    public static string LogPath{get;}=Path.Combine(LogDirectory(),ToolName()+".log");

    /// 경로가 override 유무와 상관없이 같은 규칙으로 나오도록(진단 번들의 보조 파일 목록이 실제 파일과 어긋나지 않게).
    public static string OlderLogPath(string log)=>Path.ChangeExtension(log,".1.log");
    public static event Action<string>? Notice;
    /// 테스트·포터블 배치가 로그 위치를 따로 고를 때 쓴다. 비어 있으면 설정 폴더 아래 `logs`.
    private static string LogDirectory(){
        var over=Environment.GetEnvironmentVariable("AX_LOG_DIR");
        return string.IsNullOrEmpty(over)
            ? Path.Combine(SettingsFolder.Default,LogFolderName)
            : over;
    }

    /// 이 도구가 AX 도구 본인인가. AXV는 셸만 담고(ToolTable.cs) 도구가 아니라서 false.
    public static bool IsAxToolName(string tool)=>tool is "AXI" or "AXC" or "AXE" or "AXP" or "AXD";

    public static string Tool{get;}=ToolName().ToUpperInvariant();
    public static bool IsAxTool{get;}=IsAxToolName(Tool);
    private static string ToolName()=>Assembly.GetEntryAssembly()?.GetName().Name is {} entry&&!string.IsNullOrWhiteSpace(entry)
        ? entry.ToLowerInvariant()
        : "ax";
    /// 실패할 수 있는 정리라도 왜 실패했는지는 UI에 보이지 않게 로그에만 남긴다.
    public static void Note(string kind,string text){
        Write($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {kind} · {text}{Environment.NewLine}");
    }
    public static IDisposable OnEmergency(string name,Action<string> action){
        var entry=(name,action);
        lock(Gate)Emergency.Add(entry);
        return new Release(()=>{lock(Gate)Emergency.Remove(entry);});
    }
    public static void InstallProcess(){
        // The log is written first, then the marker, then the actions. If a later step dies, the
        // exception is already recorded. A non-Exception object reaches both as null.
        AppDomain.CurrentDomain.UnhandledException+=(_,e)=>{Log("fatal",e.ExceptionObject as Exception);CrashMarker.RecordFatal(e.ExceptionObject as Exception);RunEmergency("fatal");};
        // 관측하지 않은 작업 예외가 종료를 부르지 않도록.
        TaskScheduler.UnobservedTaskException+=(_,e)=>{Log("unobserved-task",e.Exception);e.SetObserved();};
    }
    public static void HandleUiException(Exception exception){
        Log("exception",exception);
        try{
            // AXV는 손상된 도구를 고르는 문지기라 보고하지 않는다.
            if(IsAxTool)ProblemReports.SavePending(ProblemReport.Create("error",
                $"{Tool} 처리되지 않은 오류 · {exception.GetType().Name} · {exception.Message}",
                ProblemReport.ExceptionKey(exception),[new ProblemReport.Section("예외",exception.ToString())]));
        }catch(Exception logEx){Log("report-pending",logEx);}
        RunEmergency("exception");
        try{Notice?.Invoke("예상하지 못한 오류가 났습니다 · "+exception.Message+" · 기록: "+LogPath);}catch(Exception logEx){Log("notice",logEx);}
    }
    public static void RunEmergency(string reason){
        // Exchange sets the flag and returns its old value. A call made while actions are running
        // returns at once, so the actions never run re-entrantly or on two threads together. The
        // finally block clears the flag so a later emergency runs them again.
        if(Interlocked.Exchange(ref _running,1)is 1)return;
        try{
            (string Name,Action<string> Run)[] actions;
            // This copies the list under the lock and runs the actions outside it. An action may
            // then dispose its own registration during the loop without changing the list being
            // walked or waiting on Gate.
            lock(Gate)actions=Emergency.ToArray();
            foreach(var (name,action) in actions)try{action(reason);}catch(Exception ex){Log("emergency:"+name,ex);}
        }
        finally{Volatile.Write(ref _running,0);}
    }

    public static void Log(string kind,Exception exception)=>Write($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {kind} · {exception}{Environment.NewLine}{Environment.NewLine}");
    /// 쓰기가 실패해도 호출자로 입출력 예외를 옮기지 않는다 · 로그 소실은 동작에 영향이 없으니까.
    private static void Write(string line){
        // There are at most five attempts. After the fifth IO or access failure the line is
        // dropped without notice.
        lock(WriteGate)for(int attempt=0;attempt<5;attempt++){
            try{
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                var info=new FileInfo(LogPath);
                // 1MB를 넘기면 이름을 바꿔 보존하니까 무한히 쌓이지는 않는다 · 바로 한 번 전의 이력을 읽을 수 있게 기존 `.1.log` 한 개만 덮어쓴다(`.2.log`로 밀면 파일이 끝없이 늘고 덮어씌워진 이력은 남지 않는다).
                if(info.Exists&&info.Length>1048576)File.Move(LogPath,OlderLogPath(LogPath),true);
                // Sharing Write and Delete lets another process append to the file, or rename it,
                // while this stream is open.
                using var stream=new FileStream(LogPath,FileMode.Append,FileAccess.Write,FileShare.Read|FileShare.Write|FileShare.Delete);
                // There is no BOM because every write appends, and a BOM would be inserted in the
                // middle of the file.
                var bytes=new UTF8Encoding(false).GetBytes(line);
                stream.Write(bytes,0,bytes.Length);
                return;
            }
            catch(Exception exception) when(exception is IOException or UnauthorizedAccessException){
                // 15ms는 다른 도구의 동시 기록이 끝나기에 충분하고, 5회 = 최대 75ms라 UI를 굳히지 않는다.
                Thread.Sleep(15);
            }
        }
    }
    /// 로컬 · 동일 프로세스 안의 스레드가 배타다. 교차 프로세스는 FileStream Share(공유)에 맡긴다.
    private static readonly object WriteGate=new();
    /// <summary>
    /// Exchange nulls the callback, so a second Dispose removes nothing.
    /// </summary>
    private sealed class Release(Action release):IDisposable{public void Dispose()=>Interlocked.Exchange(ref release,null)?.Invoke();}
}
