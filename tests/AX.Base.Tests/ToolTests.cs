/*
 * Tests how tools reach each other: messages over a named pipe, running and recording state held
 * by mutexes, and opening a tool either through its running copy or by launching its program. It
 * also covers launch arguments, window signals and shell reveal. Native calls are checked by
 * capturing standard output with Setup.NativeOutput, and slow replies are polled with
 * Setup.Eventually.
 */
using System.Collections.Concurrent;

namespace AX.Tests;

public class ToolTests
{
    static readonly ToolMessage Full = new()
    {
        Cmd = "open", Paths = ["/a/첫 장면.mp4", "/b/c.png"], Path = "/a/d.mp4", At = 12.345,
        Action = "start", Frame = SettingsBook<object>.FormatFrame(10, 20, 800, 600), Note = "메모"
    };

    /// <summary>
    /// Paths is compared on its own, element by element. Both sides then get a copy with Paths
    /// blanked, so the remaining members compare without it.
    /// </summary>
    static void AssertSame(ToolMessage expected, ToolMessage actual)
    {
        Assert.Equal(expected.Paths, actual.Paths);
        Assert.Equal(expected with { Paths = [] }, actual with { Paths = [] });
    }

    [Fact]
    public void PipeListener_HearsWhatToolClientSent()
    {
        var heard = new ConcurrentQueue<ToolMessage>();
        using (new PipeListener(ToolClient.PipeName("axi"), heard.Enqueue))
        {
            Assert.True(ToolClient.SendTo("axi", Full));
            // Delivery happens on the listener's side in its own time, so the test polls until the
            // queue fills.
            Assert.True(Setup.Eventually(() => !heard.IsEmpty));
        }
        AssertSame(Full, heard.Single());
        Assert.False(ToolClient.SendTo("nobody", Full, 100));

        Assert.True(ToolMessage.TryParse(Full.ToJson(), out var parsed) && parsed.IsSend);
        // TryParse must reject null, an empty string, broken JSON, a JSON array and an object
        // without a command.
        foreach (var bad in new[] { null, "", "{", "[1]", """{"path":"a.mp4"}""" })
            Assert.False(ToolMessage.TryParse(bad, out _));
    }

    [Fact]
    public void ToolState_RunningAndRecording_FollowTheirMutexes()
    {
        Assert.False(ToolState.IsRunning("axp"));
        // A named mutex held under the tool's name marks it as running, and disposing the mutex
        // must clear that state.
        using (new Mutex(false, ToolHost.MutexName("axp")))
            Assert.True(ToolState.IsRunning("axp"));
        Assert.False(ToolState.IsRunning("axp"));

        Assert.False(ToolState.IsRecording);
        using (ToolState.HoldRecording())
            Assert.True(ToolState.IsRecording);
        Assert.False(ToolState.IsRecording);
    }

    [Fact]
    public async Task OpenAsync_HandsToARunningTool_ElseStartsItsProgram()
    {
        var started = new List<IReadOnlyList<string>>();
        // Real launches are swapped for a recorder, so the block can prove that nothing was
        // started. The finally clears the hook so it cannot leak into later tests.
        ToolLauncher.LaunchOverride = (_, args) => { started.Add(args); return true; };
        try
        {
            var heard = new ConcurrentQueue<ToolMessage>();
            // Holding axe's mutex while serving its pipe makes axe look already running, so both
            // calls must deliver over the pipe.
            using (new Mutex(false, ToolHost.MutexName("axe")))
            using (new PipeListener(ToolClient.PipeName("axe"), heard.Enqueue))
            {
                Assert.True(await ToolLauncher.OpenAsync("axe", Full));
                Assert.True(await ToolLauncher.HandOffAsync("axe", ToolMessage.Activate));
                Assert.True(Setup.Eventually(() => heard.Count == 2));
            }
            Assert.Empty(started);
            Assert.False(await ToolLauncher.HandOffAsync("axc", Full, attempts: 2, pauseMs: 10));
            Assert.False(await ToolLauncher.OpenAsync("zzz"));
        }
        finally { ToolLauncher.LaunchOverride = null; }

        // 떠 있지 않으면 실행 파일을 ArgsFor 의 인자로 띄운다
        var tools = Path.Combine(AppContext.BaseDirectory, "tools");
        var exe = Path.Combine(tools, "AXP.exe");
        Directory.CreateDirectory(tools);
        // The script writes each argument it receives on its own line to a file beside itself, so
        // the exact argument list can be read back.
        File.WriteAllText(exe, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.args\"\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try
        {
            Assert.True(await ToolLauncher.OpenAsync("axp", Full with { Paths = [], Note = null }));
            Assert.True(Setup.Eventually(() => File.Exists(exe + ".args")));
            Assert.True(Setup.Eventually(() => File.ReadAllText(exe + ".args").EndsWith('\n')));
            Assert.Equal(["/a/d.mp4", "--at", "12.345", "--frame", "10,20,800,600"], File.ReadAllLines(exe + ".args"));
        }
        finally { Directory.Delete(tools, true); }
        Assert.False(ToolLauncher.Launch(ToolTable.Find("axp")!, []));
    }

    [Fact]
    public void ArgsFor_LongSend_GoesThroughAList_ThatTakeSendReadsBack()
    {
        Assert.Equal(["--record"], ToolLauncher.ArgsFor(new ToolMessage { Cmd = "record", Action = "start" }));
        Assert.Equal(["--shot", "/s.png"], ToolLauncher.ArgsFor(new ToolMessage { Cmd = "shot-taken", Path = "/s.png" }));
        Assert.Equal(["--send", "/a.mp4", "--note", "n"], ToolLauncher.ArgsFor(new ToolMessage { Cmd = "open", Paths = ["/a.mp4"], Note = "n" }));

        // Three hundred long paths push ArgsFor to write them into a list file, then pass
        // --paths-from followed by that file's path.
        var paths = Enumerable.Range(0, 300).Select(i => $"/영상/{i}/" + new string('x', 80) + ".mp4").ToArray();
        var args = ToolLauncher.ArgsFor(new ToolMessage { Cmd = "open", Paths = paths, Frame = "1,2,3,4" });
        Assert.Equal(["--send", "--paths-from"], args.Take(2));
        var list = args[2];

        var line = new List<string> { "--dev" };
        line.AddRange(args);
        Assert.Equal(paths, ToolArgs.TakeSend(line));
        Assert.Equal(["--dev", "--frame", "1,2,3,4"], line);
        // TakeSend deletes the list file once read, and a second call finds no send left, so it
        // returns null.
        Assert.False(File.Exists(list));
        Assert.Null(ToolArgs.TakeSend(line));
    }

    [Fact]
    public void ToolSignal_Post_RaisesPosted_AndReachesEveryWindow()
    {
        var kinds = new List<ToolSignalKind>();
        Action<ToolSignalKind> listen = kinds.Add;
        ToolSignal.Posted += listen;
        try
        {
            // Post raises Posted in this process and also calls PostMessageW. The printed call
            // shows the broadcast handle, the registered message id, the value 1 in wParam and
            // this process id in lParam.
            var printed = Setup.NativeOutput(() => ToolSignal.Post(ToolSignalKind.Settings));
            Assert.Equal([ToolSignalKind.Settings], kinds);
            Assert.InRange(ToolSignal.Message, 0xC000, 0xFFFF);
            Assert.Contains($"PostMessageW hwnd=0xFFFF message=0x{ToolSignal.Message:X} wParam=1 lParam={Environment.ProcessId}", printed);
        }
        finally { ToolSignal.Posted -= listen; }
    }

    [Fact]
    public void ShellReveal_SelectsOncePerFolder_AndSaysWhatIsMissing()
    {
        var one = Setup.Folder("a.mp4", "b.mp4");
        var two = Setup.Folder("c.png");
        string? said = "";
        // The paths are listed out of order and include a duplicate. Each folder must still open
        // only once, with its files selected once each in first-seen order, and a null result
        // means success.
        var printed = Setup.NativeOutput(() => said = ShellReveal.Reveal(
            [Path.Combine(one, "a.mp4"), Path.Combine(two, "c.png"), Path.Combine(one, "b.mp4"), Path.Combine(one, "a.mp4")]));
        Assert.Null(said);
        Assert.Equal($"SHOpenFolderAndSelectItems {one}\n  select a.mp4\n  select b.mp4\nSHOpenFolderAndSelectItems {two}\n  select c.png\n", printed);

        // Blank paths count as no target, while a missing file gets its own message, and
        // OpenDefault names the missing path.
        Assert.Equal("열 대상이 없습니다", ShellReveal.Reveal(["", ""]));
        Assert.Equal("파일을 찾을 수 없습니다", ShellReveal.Reveal([Path.Combine(one, "gone.mp4")]));
        Assert.Equal("파일이 없습니다 · " + Path.Combine(one, "gone.mp4"), ShellReveal.OpenDefault(Path.Combine(one, "gone.mp4")));
    }
}
