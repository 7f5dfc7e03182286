using System.Collections.Concurrent;

namespace AX.Tests;

public class SettingsTests
{
    public sealed record Look(string Theme = "dark", int Volume = 50);

    /// 부르는 쪽이 쓰는 설정 책 — 칸마다 문자열로 적는다.
    sealed class LookBook(string path) : SettingsBook<Look>(path, new Look())
    {
        public Look Now => Current;
        public void Set(Look next) => Commit(next);
        protected override void Read(Dictionary<string, string> saved, ref Look state) =>
            state = new Look(saved.GetValueOrDefault("theme") ?? state.Theme,
                int.TryParse(saved.GetValueOrDefault("volume"), out var v) ? v : state.Volume);
        protected override Dictionary<string, string> Write(Look state) =>
            new() { ["theme"] = state.Theme, ["volume"] = state.Volume.ToString() };
    }

    [Fact]
    public void TwoBooksOnOneFile_KeepEachOthersEdits()
    {
        var path = Path.Combine(Setup.Folder(), "nested", "look.json");
        var first = new LookBook(path);
        var second = new LookBook(path);
        var changed = 0;
        first.Changed += () => changed++;

        first.Set(first.Now with { Theme = "light" });
        second.Set(second.Now with { Volume = 80 });
        Assert.Equal(new Look("light", 80), second.Now);
        Assert.Equal(new Look("light", 80), new LookBook(path).Now);
        File.WriteAllText(path, File.ReadAllText(path).Replace("}", ",\"other\":\"kept\"}"));

        first.Reload();
        Assert.Equal((new Look("light", 80), 2), (first.Now, changed));
        first.Set(first.Now with { Theme = "blue" });
        Assert.Contains("\"other\":\"kept\"", File.ReadAllText(path));
        Assert.Contains("\"schema\":\"2\"", File.ReadAllText(path));
    }

    [Fact]
    public void BrokenFile_GivesDefaults_AndIsSetAside()
    {
        var path = Path.Combine(Setup.Folder(), "look.json");
        File.WriteAllText(path, "{ broken");
        Assert.Equal(new Look(), new LookBook(path).Now);
        Assert.Equal("{ broken", File.ReadAllText(path + ".bad"));
    }

    [Fact]
    public void Stored_Frames_Regions()
    {
        var here = AppContext.BaseDirectory;
        var inside = Path.Combine(here, "captures");
        Assert.Equal(inside, SettingsFolder.ToStored(inside));
        File.WriteAllText(Path.Combine(here, "portable.mode"), "");
        try
        {
            Assert.True(SettingsFolder.IsPortable);
            Assert.Equal("captures", SettingsFolder.ToStored(inside));
            Assert.Equal("/elsewhere", SettingsFolder.ToStored("/elsewhere"));
            Assert.Equal(inside, SettingsFolder.FromStored("captures"));
        }
        finally { File.Delete(Path.Combine(here, "portable.mode")); }
        Assert.Equal("/elsewhere", SettingsFolder.FromStored("/elsewhere"));
        Assert.Null(SettingsFolder.FromStored(" "));

        var frame = SettingsBook<Look>.FormatFrame(-1.5, 2, 800, 600.25);
        Assert.Equal((-1.5, 2, 800, 600.25), SettingsBook<Look>.ParseFrame(frame));
        foreach (var bad in new[] { null, "1,2,3", "1,2,0,4", "1,2,3,-4", "a,2,3,4", "1,2,NaN,4" })
            Assert.Null(SettingsBook<Look>.ParseFrame(bad));

        Assert.False(new ScreenRegion(0, 0, 15, 16).IsValid);
        Assert.True(new ScreenRegion(-10, 0, 16, 16).IsValid);
    }

    [Fact]
    public void FolderWatch_TellsCreatesAndRenames_UntilDisposed()
    {
        var dir = Setup.Folder();
        var touched = new ConcurrentQueue<string>();
        var renamed = new ConcurrentQueue<(string, string)>();
        var watch = new FolderWatch(touched.Enqueue, renamed: (a, b) => renamed.Enqueue((a, b)));
        watch.Watch([dir, Path.Combine(dir, "gone")]);
        File.WriteAllText(Path.Combine(dir, "a.mp4"), "");
        Assert.True(Setup.Eventually(() => touched.Contains(Path.Combine(dir, "a.mp4"))));
        File.Move(Path.Combine(dir, "a.mp4"), Path.Combine(dir, "b.mp4"));
        Assert.True(Setup.Eventually(() => renamed.Contains((Path.Combine(dir, "a.mp4"), Path.Combine(dir, "b.mp4")))));

        watch.Dispose();
        touched.Clear();
        File.WriteAllText(Path.Combine(dir, "c.mp4"), "");
        Assert.False(Setup.Eventually(() => !touched.IsEmpty, 500));
    }

    [Fact]
    public void PathCompare_SameFileWrittenTwoWays()
    {
        var dir = Setup.Folder("a.txt");
        Assert.True(PathCompare.Same(Path.Combine(dir, "x", "..", "a.txt"), Path.Combine(dir, "A.TXT")));
        Assert.False(PathCompare.Same(Path.Combine(dir, "a.txt"), Path.Combine(dir, "b.txt")));
        Assert.False(PathCompare.Same("", Path.Combine(dir, "a.txt")));
    }

    [Fact]
    public void FileErrors_SayWhatWentWrong()
    {
        var dir = Setup.Folder();
        string Describe(Action act) => FileErrors.Describe(Assert.ThrowsAny<Exception>(act));
        Assert.Equal("파일이 없습니다 · a.txt", Describe(() => File.ReadAllText(Path.Combine(dir, "a.txt"))));
        Assert.Equal("폴더가 없습니다", Describe(() => File.ReadAllText(Path.Combine(dir, "no", "a.txt"))));
        Assert.StartsWith("권한이 없습니다", Describe(() => File.WriteAllText(dir, "")));
        Assert.Equal("보기", FileErrors.Describe(new InvalidOperationException("보기")));
    }
}
