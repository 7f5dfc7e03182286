using System.IO;

namespace AX;

public sealed partial class FolderWatch{
    /// 감시하는 폴더를 이 목록으로 맞춘다 · 빠진 폴더의 감시는 버리고 새 폴더는 감시를 만든다. 끊겼던 폴더(_dead)는 다시 만든다.
    public void Watch(IEnumerable<string> folders){
        var wanted=new HashSet<string>(folders,StringComparer.OrdinalIgnoreCase);
        lock(_watchers){
            foreach(var folder in _watchers.Keys.Where(f=>!wanted.Contains(f)||_dead.Contains(f)).ToList()){
                _watchers[folder].Dispose();
                _watchers.Remove(folder);
                _dead.Remove(folder);
            }
            foreach(var folder in wanted){
                if(_watchers.ContainsKey(folder)||!Directory.Exists(folder))continue;
                var watcher=new FileSystemWatcher(folder){
                    NotifyFilter=NotifyFilters.FileName|NotifyFilters.DirectoryName|(_contents?NotifyFilters.LastWrite|NotifyFilters.Size:0),
                };
                watcher.Created+=(_,e)=>_touched(e.FullPath);
                watcher.Deleted+=(_,e)=>_touched(e.FullPath);
                watcher.Changed+=(_,e)=>_touched(e.FullPath);
                watcher.Renamed+=(_,e)=>{if(_renamed!=null)_renamed(e.OldFullPath,e.FullPath);else _touched(e.FullPath);};
                // 넘침(InternalBufferOverflowException)도 여기로 온다 · 놓친 것이 무엇인지 모르니 전체를 다시 보라고 알린다.
                watcher.Error+=(_,_)=>{lock(_watchers)_dead.Add(folder);_touched(Overflow);};
                watcher.EnableRaisingEvents=true;
                _watchers[folder]=watcher;
            }
        }
    }
}
