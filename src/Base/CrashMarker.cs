/*
 * Keeps a JSON marker file for each running AX process so that a later run can tell which earlier
 * runs ended without cleaning up. Start writes the marker, RecordFatal adds the fatal error to it,
 * and End deletes it; the `_path` and `_mine` state they share is guarded by `Gate`. ClaimDead, in
 * a later run, collects markers whose process is gone and renames each to `.claimed.<own pid>` so
 * that only one process takes it. Release then either puts a marker back once for another check or
 * just deletes the claim.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace AX;

public static class CrashMarker{
    /// <summary>
    /// `Checks` counts how many times a marker has been put back by Release; it is restored only
    /// while `Checks` is below 1, so a marker returns at most once.
    /// </summary>
    public sealed record Marker(string Tool,int Pid,DateTime Started,string Version,string Commit,string Exe,
        string? Fatal=null,DateTime? FatalAt=null,int Checks=0);

    private static readonly JsonSerializerOptions Json=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase};
    private static readonly object Gate=new();
    private static string? _path;
    private static Marker? _mine;

    private static string RunningFolder=>Path.Combine(ProblemReports.Folder,"running");

    /// 이 실행의 표시를 running 폴더에 남긴다 · 깨끗이 끝나면 End가 지우고, 남아 있으면 다음 실행의 ClaimDead가 죽은 실행으로 찾는다.
    public static void Start(){
        lock(Gate){
            try{
                using var process=Process.GetCurrentProcess();
                // `Started` is kept in UTC because Alive compares it with the live process of the
                // same pid, to tell a reused pid from this run.
                var marker=new Marker(CrashGuard.Tool,Environment.ProcessId,process.StartTime.ToUniversalTime(),
                    BuildInfo.Version,BuildInfo.Commit??"",Environment.ProcessPath??"");
                // For example, tool "AXE" with pid 4120 gives "axe-4120.json".
                var path=Path.Combine(RunningFolder,$"{CrashGuard.Tool.ToLowerInvariant()}-{Environment.ProcessId}.json");
                Write(path,marker);
                // `_path` and `_mine` are set only after the write succeeds, so after a failed
                // Start, RecordFatal and End do nothing.
                _path=path;
                _mine=marker;
            }catch(Exception exception) when(exception is IOException or UnauthorizedAccessException){
                CrashGuard.Log("crash-marker",exception);
            }
        }
    }

    /// 죽기 직전의 오류와 그 시각을 이 실행의 표시에 적는다 · 다음 실행이 표시와 함께 읽는다.
    public static void RecordFatal(Exception? exception){
        lock(Gate){
            if(_path is null||_mine is null)return;
            try{
                // `with` builds a new record; `FatalAt` is UTC, like `Started`.
                _mine=_mine with{Fatal=exception?.ToString(),FatalAt=DateTime.UtcNow};
                Write(_path,_mine);
            }catch(Exception failure) when(failure is IOException or UnauthorizedAccessException){}
        }
    }

    public static void End(){
        lock(Gate){
            if(_path is null)return;
            try{File.Delete(_path);}catch(Exception exception) when(exception is IOException or UnauthorizedAccessException){}
            _path=null;
            _mine=null;
        }
    }

    public static List<(string Claimed,Marker Mark)> ClaimDead(){
        var dead=new List<(string Claimed,Marker Mark)>();
        try{
            if(!Directory.Exists(RunningFolder))return dead;
            foreach(var path in Directory.GetFiles(RunningFolder,"*.json")){
                // This run's own marker is never treated as dead.
                if(string.Equals(path,_path,StringComparison.OrdinalIgnoreCase))continue;
                Marker? marker;
                try{
                    marker=JsonSerializer.Deserialize<Marker>(File.ReadAllText(path),Json);
                }catch(Exception exception) when(exception is IOException or UnauthorizedAccessException){
                    // A marker that can't be read now is left for a later pass.
                    continue;
                }catch(JsonException){
                    // Markers that aren't valid JSON, are null, or name a tool outside the AX set
                    // are deleted, not reported.
                    TryDelete(path);
                    continue;
                }
                if(marker is null){TryDelete(path);continue;}
                if(!CrashGuard.IsAxToolName(marker.Tool)){TryDelete(path);continue;}
                if(Alive(marker))continue;
                // The rename is the claim: if another process moved the file first, Move throws,
                // Claim returns null, and the marker is reported once.
                var claimed=Claim(path,path);
                if(claimed!=null)dead.Add((claimed,marker));
            }
            // A second pass takes over claims whose claiming process has exited. For example,
            // "axe-4120.json.claimed.5300" gives claimer 5300; it is skipped if 5300 is this
            // process or still running, and otherwise renamed to "axe-4120.json.claimed.<own
            // pid>".
            foreach(var stolen in Directory.GetFiles(RunningFolder,"*.json.claimed.*")){
                var cut=stolen.LastIndexOf('.');
                if(cut<0||!int.TryParse(stolen[(cut+1)..],out var stealer)||stealer==Environment.ProcessId||Running(stealer))continue;
                var path=stolen[..stolen.LastIndexOf(".claimed.",StringComparison.Ordinal)];
                Marker? marker;
                try{marker=JsonSerializer.Deserialize<Marker>(File.ReadAllText(stolen),Json);}
                catch(Exception exception) when(exception is IOException or UnauthorizedAccessException)
                {continue;}
                catch(JsonException){TryDelete(stolen);continue;}
                if(marker is null){TryDelete(stolen);continue;}
                var claimed=Claim(stolen,path);
                if(claimed!=null)dead.Add((claimed,marker));
            }
            foreach(var claimed in Directory.GetFiles(RunningFolder,"*.claimed.*")){
                var created=File.GetLastWriteTimeUtc(claimed);
                // Claim files last written more than a day ago are deleted, except this process's
                // own.
                if(created<DateTime.UtcNow.AddDays(-1)&&!claimed.EndsWith($".claimed.{Environment.ProcessId}",StringComparison.Ordinal))TryDelete(claimed);
            }
        }
        catch(Exception exception) when(exception is IOException or UnauthorizedAccessException){}
        return dead;
    }
    public static void Release(string claimedPath,Marker marker,bool retry){
        // With `retry` and `Checks` 0, the marker is written back under its unclaimed name with
        // `Checks` 1. A path lacking ".claimed." makes the slice throw
        // ArgumentOutOfRangeException, which is caught, and the claim is still deleted.
        try{if(retry&&marker.Checks<1)Write(claimedPath[..claimedPath.LastIndexOf(".claimed.",StringComparison.Ordinal)],marker with{Checks=marker.Checks+1});}
        catch(Exception exception) when(exception is IOException or UnauthorizedAccessException or ArgumentOutOfRangeException){}
        TryDelete(claimedPath);
    }

    private static bool Running(int pid){
        try{using var process=Process.GetProcessById(pid);return!process.HasExited;}
        catch(Exception exception) when(exception is ArgumentException or InvalidOperationException or Win32Exception)
        {return false;}
    }
    private static string? Claim(string path,string original){
        var claimed=$"{original}.claimed.{Environment.ProcessId}";
        try{File.Move(path,claimed);return claimed;}
        catch(Exception exception) when(exception is IOException or UnauthorizedAccessException)
        {return null;}
    }
    /// <summary>
    /// A live pid counts only if its start time is within 2 seconds of `Started`; a missing or
    /// unqueryable process counts as dead.
    /// </summary>
    private static bool Alive(Marker marker){
        try{
            using var process=Process.GetProcessById(marker.Pid);
            if(process.HasExited)return false;
            return Math.Abs((process.StartTime.ToUniversalTime()-marker.Started).TotalSeconds)<2;
        }catch(ArgumentException){
            return false;// 끝났다
        }catch(InvalidOperationException){
            return false;
        }catch(Win32Exception){
            return false;
        }
    }

    private static void Write(string path,Marker marker)=>
        AtomicFile.Write(path,Encoding.UTF8.GetBytes(JsonSerializer.Serialize(marker,Json)),true);
    private static void TryDelete(string path){
        try{File.Delete(path);}catch(Exception exception) when(exception is IOException or UnauthorizedAccessException){}
    }
}
