/*
 * Reaches or starts tools. If a tool's mutex shows it is running, the message is sent over its
 * pipe; otherwise the message is turned into command-line arguments and a new process is started.
 * ToolArgs carries path lists across that boundary, inline or through a temporary file when long,
 * and TakeSend pulls them back out of the receiving process's arguments. LaunchOverride lets a
 * caller intercept the process start.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace AX;
public static class ToolArgs {
    public const string SendFlag = "--send";
    public const string PathsFromFlag = "--paths-from";
    /// <summary>
    /// ArgsFor counts each path as its length plus 3 against this budget.
    /// </summary>
    public const int MaxInline = 20000;

    public static string WriteList(IEnumerable<string> paths) {
        // Each list gets a fresh GUID file name in the temp folder and is written as UTF-8 without
        // BOM. TakeSend deletes the file after reading it.
        var path = Path.Combine(Path.GetTempPath(), "ax-send-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllLines(path, paths, new UTF8Encoding(false));
        return path;
    }

    /// <summary>
    /// Returns null when --send is absent. Otherwise it returns the paths after --send, possibly
    /// none, and rewrites args in place.
    /// </summary>
    public static IReadOnlyList<string>? TakeSend(IList<string> args) {
        var at = args.IndexOf(SendFlag);
        if (at < 0) return null;
        var paths = new List<string>();
        var rest = new List<string>();
        for (var i = 0; i < args.Count; i++) {
            if (i < at) { rest.Add(args[i]); continue; }
            if (i == at) continue;
            // Blank lines in the list file are skipped. If the read fails, no paths are taken from
            // the file; if only the delete fails, the paths are kept. Either failure is logged. A
            // --paths-from with nothing after it falls through to the option check below.
            if (args[i] == PathsFromFlag && i + 1 < args.Count) {
                var listed = args[++i];
                try {
                    paths.AddRange(File.ReadAllLines(listed, Encoding.UTF8)
                        .Where(l => l.Length > 0));
                    File.Delete(listed);
                } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    { CrashGuard.Log("send-list", ex); }
                continue;
            }
            // The first other option ends the path list, and it and everything after it are kept.
            // Example: [a, --send, p1, p2, --note, n] leaves args as [a, --note, n] and returns
            // [p1, p2].
            if (args[i].StartsWith("--", StringComparison.Ordinal)) {
                rest.AddRange(args.Skip(i));
                break;
            }
            paths.Add(args[i]);
        }
        args.Clear();
        foreach (var a in rest) args.Add(a);
        return paths;
    }
}

public static class ToolLauncher {
    [DllImport("user32.dll")] static extern bool AllowSetForegroundWindow(int processId);

    public static Func<ToolInfo, IReadOnlyList<string>, bool>? LaunchOverride { get; set; }

    public static async Task<bool> OpenAsync(string id, ToolMessage? message = null,
        IReadOnlyList<string>? launchArgs = null) {
        var tool = ToolTable.Find(id);
        if (tool is null) return false;
        message ??= ToolMessage.Activate;
        if (ToolState.IsRunning(tool.Id)) {
            // -1 lets any process take the foreground, so the receiving tool is allowed to bring
            // its window forward.
            AllowSetForegroundWindow(-1);
            // If the send fails, control falls through to starting a new process with the same
            // message encoded as arguments.
            if (await Task.Run(() => ToolClient.SendTo(tool.Id, message)).ConfigureAwait(false))
                return true;
        }
        return Launch(tool, launchArgs ?? ArgsFor(message));
    }

    public static async Task<bool> HandOffAsync(string id, ToolMessage message,
        int attempts = 3, int pauseMs = 250) {
        AllowSetForegroundWindow(-1);
        // Defaults of 3 attempts and 250 ms give at most two pauses. There is no launch fallback:
        // failure is only noted. Zero attempts returns false without sending.
        for (var attempt = 0; attempt < attempts; attempt++) {
            if (attempt > 0) await Task.Delay(pauseMs).ConfigureAwait(false);
            if (await Task.Run(() => ToolClient.SendTo(id, message)).ConfigureAwait(false)) return true;
        }
        CrashGuard.Note("handoff", "떠 있는 " + id + " 에 넘기지 못했습니다 · " + message.Cmd);
        return false;
    }

    public static IReadOnlyList<string> ArgsFor(ToolMessage message) {
        var args = new List<string>();
        switch (message.Cmd) {
            case "open":
                if (message.IsSend) {
                    args.Add(ToolArgs.SendFlag);
                    // Example: 100 paths of 200 characters cost 100 × 203 = 20300, which exceeds
                    // 20000, so they go through a list file.
                    if (message.Paths.Sum(p => p.Length + 3) > ToolArgs.MaxInline) {
                        args.Add(ToolArgs.PathsFromFlag);
                        args.Add(ToolArgs.WriteList(message.Paths));
                    } else args.AddRange(message.Paths);
                } else if (message.Path is { } openPath) {
                    args.Add(openPath);
                    if (message.At is { } at) {
                        args.Add("--at");
                        // "R" with the invariant culture writes a round-trippable number with a
                        // '.' decimal point whatever the locale.
                        args.Add(at.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                    }
                }
                break;
            case "record":
                if (message.Action == "start") args.Add("--record");
                break;
            case "open-capture":
                args.Add("--capture");
                break;
            case "shot-taken":
                if (message.Path is { } shot) { args.Add("--shot"); args.Add(shot); }
                break;
        }
        // Frame and note are appended for every command, including unrecognized ones, which
        // otherwise add no arguments.
        if (message.Frame is { } frame) { args.Add("--frame"); args.Add(frame); }
        if (message.Note is { } note) { args.Add("--note"); args.Add(note); }
        return args;
    }

    public static bool Launch(ToolInfo tool, IReadOnlyList<string> args) {
        // The tool's fixed args come first. The override gets the combined list; if it returns
        // true, no process is started, and if it returns false, the normal start runs.
        var all = (tool.Args ?? Array.Empty<string>()).Concat(args).ToList();
        if (LaunchOverride is { } hook && hook(tool, all)) return true;
        var exe = ToolTable.ExePath(tool);
        if (!File.Exists(exe)) return false;
        try {
            var info = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)! };
            foreach (var a in all) info.ArgumentList.Add(a);
            // Only the Process handle is disposed; the started process keeps running. Success
            // means only that Start returned a process.
            using var process = Process.Start(info);
            return process is not null;
        } catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) {
            CrashGuard.Log("tool-launch", ex);
            return false;
        }
    }
}
