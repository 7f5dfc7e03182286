/*
 * Builds the names of per-tool pipes and mutexes from a tool id plus a scope suffix, so test runs
 * and dev builds don't collide with normal installs. The client writes one JSON line to a tool's
 * pipe. Mutex probes report whether a tool is running or a recording is in progress. A
 * process-wide list records busy reasons.
 */
using System.Diagnostics;
using System.Text;

namespace AX;
public static class ToolScope {
    public static readonly string Test = Environment.GetEnvironmentVariable("AX_TOOL_SCOPE") ?? "";

    /// <summary>
    /// The dev edition is chosen by the presence of a dev.mode file beside the executable.
    /// </summary>
    public static readonly string Edition = EditionOf(
        File.Exists(Path.Combine(AppContext.BaseDirectory, "dev.mode")));

    /// <summary>
    /// With AX_TOOL_SCOPE unset and dev.mode present, Suffix is "-dev".
    /// </summary>
    public static readonly string Suffix = Combine(Test, Edition);

    public static string EditionOf(bool dev) => dev ? "-dev" : "";
    public static string Combine(string test, string edition) => test + edition;
}

public static class ToolClient {
    public static readonly int SessionId = Process.GetCurrentProcess().SessionId;

    /// <summary>
    /// The session id keeps tools in different logon sessions apart. For example, id "demo" in
    /// session 1 with suffix "-dev" gives "AX.demo-dev.1".
    /// </summary>
    public static string PipeName(string id) => $"AX.{id}{ToolScope.Suffix}.{SessionId}";

    public static bool Send(string pipe, ToolMessage message, int timeoutMs = 1500) {
        try {
            using var client = new System.IO.Pipes.NamedPipeClientStream(".", pipe,
                                   System.IO.Pipes.PipeDirection.Out);
            client.Connect(timeoutMs);
            // The trailing newline matters because the listener reads a single line per
            // connection.
            var bytes = new UTF8Encoding(false).GetBytes(message.ToJson() + "\n");
            client.Write(bytes, 0, bytes.Length);
            client.Flush();
            return true;
        } catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException) {
            return false;
        }
    }

    public static bool SendTo(string id, ToolMessage message, int timeoutMs = 1500) =>
        Send(PipeName(id), message, timeoutMs);
}

public static class ToolState {
    /// <summary>
    /// Only the test scope is appended, not the edition, so dev and normal builds share one
    /// recording mutex. "Local\" limits it to the current session.
    /// </summary>
    public static readonly string RecordingMutex = "Local\\AX.Recording" + ToolScope.Test;

    public static bool IsRunning(string id) => Exists(ToolHost.MutexName(id));
    public static bool IsRecording => Exists(RecordingMutex);

    static bool Exists(string name) {
        try {
            if (!Mutex.TryOpenExisting(name, out var mutex)) return false;
            mutex.Dispose();
            return true;
        } catch (UnauthorizedAccessException) {
            // A mutex that exists but can't be opened still counts as present.
            return true;
        }
    }

    /// <summary>
    /// While the returned object is held, the mutex name exists and IsRecording is true in every
    /// process. Disposing releases the mutex handle and the busy entry, and repeated disposal does
    /// nothing because each field is swapped to null only once.
    /// </summary>
    public static IDisposable HoldRecording() =>
        new Holder(new Mutex(false, RecordingMutex), AppBusy.Enter("Recording"));

    sealed class Holder : IDisposable {
        Mutex? _mutex; IDisposable? _busy;
        public Holder(Mutex mutex, IDisposable busy) { _mutex = mutex; _busy = busy; }
        public void Dispose() {
            Interlocked.Exchange(ref _mutex, null)?.Dispose();
            Interlocked.Exchange(ref _busy, null)?.Dispose();
        }
    }
}

public static class ToolHost {
    public static string MutexName(string id) => $"Local\\AX.{id}{ToolScope.Suffix}";
}

public static class AppBusy {
    /// <summary>
    /// A list, not a set: the same reason entered twice is stored twice, and each Leave removes one
    /// occurrence.
    /// </summary>
    static readonly List<string> Reasons = [];

    public static IDisposable Enter(string reason) {
        lock (Reasons) Reasons.Add(reason);
        return new Leave(reason);
    }

    sealed class Leave(string reason) : IDisposable {
        int _left;
        public void Dispose() {
            if (Interlocked.Exchange(ref _left, 1) == 0)
                lock (Reasons) Reasons.Remove(reason);
        }
    }
}
