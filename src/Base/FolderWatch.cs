/*
 * Holds the callbacks and a case-insensitive table of FileSystemWatcher objects keyed by path,
 * used to watch a set of folders.
 */
using System.IO;

namespace AX;

public sealed partial class FolderWatch : IDisposable{
    public FolderWatch(Action<string> touched,bool contents=false,Action<string,string>? renamed=null){
        _touched=touched;
        _contents=contents;
        _renamed=renamed;
        _watchers=new Dictionary<string,FileSystemWatcher>(StringComparer.OrdinalIgnoreCase);
        _dead=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
    /// 감시가 넘치거나 끊겼을 때 경로 대신 알리는 값.
    public const string Overflow="*";

    private readonly Dictionary<string,FileSystemWatcher> _watchers;
    private readonly HashSet<string> _dead;
    private Action<string> _touched;
    private bool _contents;
    private Action<string,string>? _renamed;

    /// <summary>
    /// Dispose hands Watch an empty set.
    /// </summary>
    public void Dispose()=>Watch(new HashSet<string>());
}
