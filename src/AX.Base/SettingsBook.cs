using System.Globalization;
using System.Text;
using System.Text.Json;

namespace AX;

/// <summary>자동화 도구들이 함께 쓰는 설정 책</summary>
public abstract class SettingsBook<TState> where TState : class
{
    private readonly SettingsFile _file;
    private TState _state;

    /// <summary>파일에 적는 형식 번호</summary>
    public const int Schema = 2;

    /// <summary>
    /// If the file is missing or unreadable, the defaults stay and nothing is thrown.
    /// </summary>
    protected SettingsBook(string path, TState defaults)
    {
        _file = new SettingsFile(path);
        _state = defaults;
        try
        {
            var saved = _file.Load();
            if (saved is not null)
            {
                // Migrate rewrites the raw keys before Read, so Read only sees the current key
                // names.
                Migrate(saved);
                var state = _state;
                // Read works on a copy through ref; the finally block keeps whatever it assigned
                // even if it throws partway.
                try { Read(saved, ref state); }
                finally { _state = state; }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException
            or NotSupportedException or ArgumentException)
        {
            // A corrupt file has already been copied to ".bad" by Load; here the failure is only
            // noted.
            CrashGuard.Note("settings",
                $"설정을 읽지 못해 이번에는 기본값으로 시작합니다 · {Path.GetFileName(path)} · {e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>이 설정이 들어 있는 파일</summary>
    public string FilePath => _file.Path;

    /// <summary>지금 값</summary>
    protected TState Current => _state;
    /// <summary>
    /// Raised after a successful Commit or Reload. It is never raised on failure, and a Commit that
    /// changes nothing doesn't raise it.
    /// </summary>
    public event Action? Changed;
    protected virtual void Migrate(Dictionary<string, string> saved) { }
    protected abstract void Read(Dictionary<string, string> saved, ref TState state);
    protected abstract Dictionary<string, string> Write(TState state);
    protected virtual IReadOnlyCollection<string> Dropped => Array.Empty<string>();
    /// <summary>
    /// Lets a book adjust the values read from disk before they are layered; by default the disk
    /// values are taken as they are.
    /// </summary>
    protected virtual TState BeforeOverlay(TState previous, TState disk) => disk;
    protected void Commit(TState next)
    {
        // Record equality compares values, so an unchanged state writes nothing and raises no
        // event.
        if (Equals(next, _state)) return;
        var previous = _state;
        try
        {
            // The lock spans read, merge and write, so no other tool can write in between.
            using (_file.Lock())
            {
                var saved = _file.ReadDisk();
                _state = Merge(previous, next, saved);
                var fields = Write(_state);
                // Stamped on every write and overrides any "schema" key that Write returned.
                fields["schema"] = Schema.ToString(CultureInfo.InvariantCulture);
                _file.Write(fields, saved, Dropped);
            }
        }
        catch
        {
            // Any failure restores the previous in-memory state, so memory never holds values that
            // weren't saved; the exception still propagates.
            _state = previous;
            throw;
        }
        // Raised only after the lock is released.
        Changed?.Invoke();
    }

    /// <summary>디스크의 최신 값을 다시 읽어 그 위에 고침을 적용하고 저장합니다. 다른 도구가 고친 칸을 덮지 않습니다.</summary>
    protected void Commit(Func<TState, TState> change)
    {
        // change runs inside the lock and receives the disk-based state, which may differ from
        // Current.
        var previous = _state;
        try
        {
            using (_file.Lock())
            {
                var saved = _file.ReadDisk();
                var basis = previous;
                if (saved is not null)
                {
                    try { Migrate(saved); Read(saved, ref basis); basis = BeforeOverlay(previous, basis); }
                    catch (Exception e) when (e is JsonException or NotSupportedException or ArgumentException) { basis = previous; }
                }
                _state = change(basis);
                var fields = Write(_state);
                fields["schema"] = Schema.ToString(CultureInfo.InvariantCulture);
                _file.Write(fields, saved, Dropped);
            }
        }
        catch
        {
            _state = previous;
            throw;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Memory only: nothing is written and Changed is not raised. A later Reload or Commit can
    /// replace it with disk values.
    /// </summary>
    protected void SetForThisRun(TState next) => _state = next;

    /// <summary>디스크의 최신 값에 '이 책이 이 번에 고친 칸'만 정합니다. 고치지 않은 칸은 디스크 쪽을 따릅니다.</summary>
    // 어느 책에다 고쳐도 같은 파일에 함께 적기 때문에, 한 책이 모르는 새 칸을 고쳐 쓰면 다른 책의 변경이 사라집니다.
    private TState Merge(TState previous, TState next, Dictionary<string, string>? saved)
    {
        // No file yet, so next is written as it is.
        if (saved is null) return next;
        // Starts from previous, so keys missing on disk keep their in-memory values.
        var onDisk = previous;
        try { Migrate(saved); Read(saved, ref onDisk); }
        catch (Exception e) when (e is JsonException or NotSupportedException or ArgumentException) { return next; }
        // Example: previous A=1,B=1; next A=2,B=1; disk A=1,B=5 → saved A=2,B=5.
        return RecordMerge.Overlay(previous, next, BeforeOverlay(previous, onDisk));
    }

    /// <summary>이 프로그램 밖에서 파일이 바뀌었을 때 다시 읽습니다</summary>
    public void Reload()
    {
        Dictionary<string, string>? saved;
        TState onDisk;
        try { saved = _file.ReadDisk(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A read failure keeps the current values and raises no event.
            CrashGuard.Note("settings", $"다시 읽기 실패 · 지금 값 그대로 · {Path.GetFileName(FilePath)} · {e.Message}");
            return;
        }
        // A missing file keeps the current values.
        if (saved is null) return;
        onDisk = _state;
        try { Migrate(saved); Read(saved, ref onDisk); }
        catch (Exception e) when (e is JsonException or NotSupportedException or ArgumentException) { return; }
        _state = BeforeOverlay(_state, onDisk);
        // Raised even when the disk matched what was already in memory.
        Changed?.Invoke();
    }

    /// <summary>bool 값을 읽습니다</summary>
    protected static bool Flag(Dictionary<string, string> saved, string key, bool fallback)
        => bool.TryParse(saved.GetValueOrDefault(key), out var value) ? value : fallback;

    /// <summary>
    /// A missing, unparsable, NaN or infinite value gives null. Invariant culture makes "1.5" read
    /// the same under any locale.
    /// </summary>
    protected static double? Number(Dictionary<string, string> saved, string key) =>
        double.TryParse(saved.GetValueOrDefault(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number)
            ? number : null;

    /// <summary>
    /// "R" round-trips, so Number reads back the same double.
    /// </summary>
    protected static string Text(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    protected static T? Json<T>(Dictionary<string, string> saved, string key) where T : class
    {
        if (!saved.TryGetValue(key, out var text)) return null;
        // A missing key or bad JSON gives null, and so does the JSON literal null.
        try { return JsonSerializer.Deserialize<T>(text); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Needs exactly four comma parts, all finite, with positive width and height; x and y may be
    /// negative. "10,20,300,200" parses, but "10,20,0,200" gives null.
    /// </summary>
    public static (double X, double Y, double Width, double Height)? ParseFrame(string? value)
    {
        var parts = value?.Split(',');
        if (parts is not { Length: 4 }) return null;
        var values = new double[4];
        for (var i = 0; i < 4; i++)
        {
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])
                || !double.IsFinite(values[i]))
                return null;
        }
        return values[2] > 0 && values[3] > 0 ? (values[0], values[1], values[2], values[3]) : null;
    }

    /// <summary>
    /// Invariant "R" avoids comma decimal separators that would break ParseFrame's split, and it
    /// reads back exactly.
    /// </summary>
    public static string FormatFrame(double x, double y, double width, double height)
        => string.Join(',', ((double[])[x, y, width, height]).Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
}

/// <summary>설정을 두는 폴더. 휴대용이면 실행 파일 옆 portable</summary>
public static class SettingsFolder
{
    /// <summary>실행 파일 곁에 portable.mode 가 있으면 휴대용 — 배포본이 이 파일을 둡니다</summary>
    public static bool IsPortable => File.Exists(Path.Combine(AppContext.BaseDirectory, "portable.mode"));

    /// <summary>기본 폴더. AX_SETTINGS_DIR 가 있으면 그것이 이깁니다</summary>
    public static string Default =>
        Environment.GetEnvironmentVariable("AX_SETTINGS_DIR") is { Length: > 0 } value ? value
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                IsPortable ? "AX.Portable" : "AX");

    /// <summary>디스크에 적을 값으로 바꿉니다 — 휴대용이면 실행 파일 경로부터 가리킵니다</summary>
    /// <remarks>
    /// 프로그램 폴더가 옮겨지면 절대 경로는 옛 폴더를 가리킵니다.
    /// 폴더 밖으로 나가지 않을 때만 상대 경로로 적습니다 — 다른 드라이브는 상대로 만들 수 없습니다.
    /// </remarks>
    public static string ToStored(string directory)
    {
        // Outside portable mode the path is stored unchanged.
        if (!IsPortable) return directory;
        var relative = Path.GetRelativePath(AppContext.BaseDirectory, directory);
        // With base C:\AX\: C:\AX\shots is stored as "shots", C:\Other stays absolute, and the
        // base itself (".") stays absolute.
        return relative is not "." && !relative.StartsWith("..", StringComparison.Ordinal)
            && !Path.IsPathRooted(relative) ? relative : directory;
    }

    /// <summary>적힌 값을 쓸 수 있는 경로로 되돌립니다 — 상대 경로는 실행 파일 폴더에서 풉니다</summary>
    /// <remarks>
    /// 적힌 값이 실제 폴더인지는 여기서 따지지 않습니다 — 확인은 쓰는 쪽이 합니다.
    /// 루트는 있으나 드라이브가 정해지지 않은 Windows 경로는 폐기합니다.
    /// </remarks>
    public static string? FromStored(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory)) return null;
        if (Path.IsPathFullyQualified(directory)) return directory;
        // 현재 드라이브로 다시 뿌리내리면 이미 갈 곳이 없는 결과가 된다
        if (Path.IsPathRooted(directory)) return null;
        // Relative values resolve against the executable folder even outside portable mode.
        try { return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, directory)); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        { return null; }
    }
}

/// <summary>여러 도구가 함께 쓰는 설정 파일 — 읽기·쓰기를 이름 붙은 뮤텍스로 묶습니다</summary>
public sealed partial class SettingsFile
{
    /// <summary>묶기를 기다릴 시간. 끝내 다른 도구가 쥐고 있으면 IOException 으로 끝납니다</summary>
    private static readonly TimeSpan LockLimit = TimeSpan.FromSeconds(3);

    /// <summary>파일 경로마다 하나인 뮤텍스 — 같은 파일을 쓰는 도구들이 함께 봅니다</summary>
    private Mutex? _mutex;


    /// <summary>대상 파일 경로를 적습니다</summary>
    public SettingsFile(string path) => Path = path;

    /// <summary>이 설정이 들어 있는 파일</summary>
    public string Path { get; }

    /// <summary>읽기·쓰기를 다른 도구가 하지 못하게 묶습니다</summary>
    public IDisposable Lock()
    {
        // Local\ scopes the mutex to the session. The upper-cased full path is hashed, so
        // different spellings or casings of one file share a mutex.
        _mutex ??= new Mutex(false, @"Local\AX.Settings." + Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(
                System.IO.Path.GetFullPath(Path).ToUpperInvariant())))[..16]);
        try
        {
            // Waits up to LockLimit; a timeout throws instead of proceeding without the lock.
            if (!_mutex.WaitOne(LockLimit))
                throw new IOException("설정 파일을 다른 AX 도구가 쥐고 있습니다");
        }
        catch (AbandonedMutexException) { } // 상대가 예외로 끝났어도 자물쇠는 내 것이 됐고, 중간 쓰기는 AtomicFile이 지킨다
        return new Held(_mutex);
    }
    private sealed class Held(Mutex mutex) : IDisposable
    {
        private Mutex? _mutex = mutex;

        /// <summary>
        /// The exchange makes a second Dispose a no-op. A Mutex must be released on the thread that
        /// acquired it, so callers can't await while holding it.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _mutex, null)?.ReleaseMutex();
    }

    /// <summary>파일의 값을 읽습니다 — 파일이 없으면 null</summary>
    public Dictionary<string, string>? Load()
    {
        // A missing file returns null without taking the lock.
        if (!File.Exists(Path)) return null;
        try
        {
            using (Lock())
                return JsonSerializer.Deserialize<Dictionary<string, string>>(ReadText());
        }
        catch (Exception e) when (e is JsonException or NotSupportedException)
        {
            // 읽지 못한 파일을 두면 다음 저장이 그 자리에 새 설정으로 덮어씁니다.
            // 실패 파일은 옆으로 치워 두어 손실에 대한 인계를 남깁니다.
            try { File.Copy(Path, Path + ".bad", overwrite: true); }
            catch (Exception copy) when (copy is IOException or UnauthorizedAccessException) { }
            // Rethrown so the constructor falls back to defaults.
            throw;
        }
    }

    /// <summary>저장소에 적힌 값 — 없거나 읽지 못하면 null</summary>
    /// <remarks>Migrate·Write가 저장 순간의 값을 보도록 매번 다시 읽습니다.</remarks>
    public Dictionary<string, string>? ReadDisk()
    {
        // No lock is taken here; Commit calls this while already holding it.
        if (!File.Exists(Path)) return null;
        string text;
        try { text = ReadText(); }
        // 그 사이에 파일이나 폴더가 사라졌으면 없는 것으로 봅니다
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        // Corrupt content reads as null here, with no ".bad" copy, unlike Load.
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(text); }
        catch (Exception e) when (e is JsonException or NotSupportedException or ArgumentException) { return null; }
    }
}
