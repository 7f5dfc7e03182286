namespace AX.Tests;

public class MediaTests
{
    [Fact]
    public void Kinds_ByExtension_IgnoringCase()
    {
        Assert.True(MediaFolders.IsVideo("a.MP4"));
        Assert.True(MediaFolders.IsListedVideo("a.wmv") && !MediaFolders.IsVideo("a.wmv"));
        Assert.True(MediaFolders.IsImage("a.PNG") && !MediaFolders.IsImage("a.psd") && !MediaFolders.IsImage("a.jpg"));
        Assert.True(MediaFolders.IsAudio("a.Flac"));
        Assert.True(MediaFolders.IsEditable("a.AXE") && MediaFolders.IsProject("a.axe") && !MediaFolders.IsEditable("a.png"));
        Assert.Equal(["자막", "동영상", "프로젝트", "파일"], new[] { "a.SRT", "a.ts", "a.axe", "a.pdf" }.Select(MediaKinds.LabelOf));
        Assert.Contains("subtitle", MediaKinds.Names);
        Assert.Equal("*.mp4;*.mkv", MediaFolders.FilterPattern([".mp4", ".mkv"]));
    }

    [Fact]
    public void Companions_AreSubtitlesCaptionsAndPrev()
    {
        var dir = Setup.Folder("show.mkv", "show.srt", "show.en.ass", "show.zh-Hant.srt", "show.mkv.captions.json",
            "Game Night.mkv", "Game Nights.srt", "series.mkv", "series.review.srt", "series-cast.srt",
            "cut.axe", "cut.axe.prev", "cut.axe.captions.json");
        string P(string n) => Path.Combine(dir, n);
        Assert.Equal(new[] { "show.en.ass", "show.mkv.captions.json", "show.srt", "show.zh-Hant.srt" }.Select(P),
            MediaFolders.Companions(P("show.mkv")).Order());
        Assert.Empty(MediaFolders.Companions(P("Game Night.mkv")));
        Assert.Empty(MediaFolders.Companions(P("series.mkv")));
        Assert.Equal([P("cut.axe.captions.json"), P("cut.axe.prev")], MediaFolders.Companions(P("cut.axe")));

        // 같은 이름의 다른 미디어가 있으면 지울 때 자막은 남긴다
        Assert.Equal(4, MediaFolders.CompanionsForDelete(P("show.mkv")).Count);
        File.WriteAllText(P("show.mp3"), "");
        Assert.Equal([P("show.mkv.captions.json")], MediaFolders.CompanionsForDelete(P("show.mkv")));
    }

    [Fact]
    public void MoveCompanions_RenamesThem_AndCountsAnOccupiedTarget()
    {
        var dir = Setup.Folder("clip.mp4", "clip.ko.srt", "clip.en.srt", "clip.mp4.captions.json", "show.en.srt");
        string P(string n) => Path.Combine(dir, n);
        File.Move(P("clip.mp4"), P("show.mp4"));
        Assert.Equal(P("show.ko.srt"), MediaFolders.CompanionTarget(P("clip.mp4"), P("show.mp4"), P("clip.ko.srt")));

        Assert.Equal(1, MediaFolders.MoveCompanions(P("clip.mp4"), P("show.mp4"),
            [P("clip.ko.srt"), P("clip.en.srt"), P("clip.mp4.captions.json")]));
        Assert.True(File.Exists(P("show.ko.srt")) && File.Exists(P("show.mp4.captions.json")) && File.Exists(P("clip.en.srt")));
        Assert.Equal("show.en.srt", File.ReadAllText(P("show.en.srt")));
    }

    [Fact]
    public void Shelf_CountsVideos_AndListsVisibleSubfolders()
    {
        var dir = Setup.Folder("a.mp4", "b.MKV", "~c.mp4", "d.txt", "e.wmv");
        foreach (var sub in new[] { "b", "A", ".hidden" }) Directory.CreateDirectory(Path.Combine(dir, sub));
        Assert.Equal(2, MediaFolders.CountVideos(dir));
        Assert.Equal(["A", "b"], MediaFolders.Subfolders(dir).Select(d => d.Name));
        Assert.Equal(0, MediaFolders.CountVideos(Path.Combine(dir, "gone")));
    }

    [Fact]
    public void Names_NextFree_WhyNot_Inside()
    {
        var dir = Setup.Folder("a.mp4", "a (2).mp4");
        Directory.CreateDirectory(Path.Combine(dir, "새 폴더"));
        Assert.Equal("새 폴더 2", MediaFolders.NextFolderName(dir));
        Assert.Equal(Path.Combine(dir, "a (3).mp4"), MediaFolders.FreePath(dir, "a.mp4"));
        Assert.Equal(Path.Combine(dir, "b.mp4"), MediaFolders.FreePath(dir, "b.mp4"));

        Assert.Null(MediaFolders.WhyNotAName("여름 여행"));
        Assert.Equal("이름을 적어 주세요.", MediaFolders.WhyNotAName(" "));
        Assert.Equal("이름 앞뒤의 빈칸은 쓸 수 없습니다.", MediaFolders.WhyNotAName(" a"));
        Assert.Equal("이름 끝에 점은 쓸 수 없습니다.", MediaFolders.WhyNotAName("a."));
        Assert.StartsWith("다음 글자는 쓸 수 없습니다 · /", MediaFolders.WhyNotAName("a/b"));
        Assert.Equal("이름이 너무 깁니다.", MediaFolders.WhyNotAName(new string('a', 121)));

        Assert.True(MediaFolders.IsInside(dir, Path.Combine(dir, "x", "y")) && MediaFolders.IsInside(dir, dir + "/"));
        Assert.False(MediaFolders.IsInside(dir, dir + "2"));
    }

    [Fact]
    public void ToolSend_SplitsBySendRule()
    {
        var dir = Setup.Folder("a.png", "b.mp4", "c.mp3", "d.axe", "e.srt");
        string P(string n) => Path.Combine(dir, n);
        var image = ToolTable.Find("AXI")!;
        var split = ToolSend.Split("axi", [P("a.png"), P("b.mp4"), P("b.mp4"), P("gone.png"), dir]);
        Assert.Equal([P("a.png")], split.Accepted);
        Assert.Equal([("동영상", 1), ("없는 파일", 1), ("폴더", 1)], split.Left);
        Assert.Equal("고른 것을 이미지 창으로 보내기", ToolSend.Action(image, split));
        Assert.Equal("동영상 1개 · 없는 파일 1개 · 폴더 1개는 AXI 가 받지 않아 뺐습니다", ToolSend.LeftNote(image, split));
        Assert.Equal("AXI 로 보냈습니다 · a.png · " + ToolSend.LeftNote(image, split), ToolSend.SentNote(image, split));

        var player = ToolSend.Split("axp", [P("b.mp4"), P("c.mp3"), P("e.srt")]);
        Assert.Equal([P("b.mp4"), P("c.mp3")], player.Accepted);
        Assert.Equal("고른 2개를 플레이어로 보내기", ToolSend.Action(ToolTable.Find("axp")!, player));
        Assert.Equal(3, ToolSend.Split("axc", [P("a.png"), P("b.mp4"), P("c.mp3")]).LeftCount);

        // 프로젝트는 그것 하나만 골랐을 때만 편집 창이 받는다
        Assert.Equal([P("d.axe")], ToolSend.Split("axe", [P("d.axe")]).Accepted);
        var mixed = ToolSend.Split("axe", [P("d.axe"), P("b.mp4")]);
        Assert.Equal([P("b.mp4")], mixed.Accepted);
        Assert.Equal([("프로젝트", 1)], mixed.Left);
        Assert.Null(ToolSend.LeftNote(image, ToolSend.Split("axi", [P("a.png")])));
    }

    [Fact]
    public void ToolSend_CapsAt500()
    {
        var dir = Setup.Folder();
        var files = Enumerable.Range(0, ToolSend.Limit + 2).Select(i => Path.Combine(dir, i + ".png")).ToList();
        files.ForEach(f => File.WriteAllText(f, ""));
        var split = ToolSend.Split("axi", files);
        Assert.Equal((500, 2), (split.Accepted.Count, split.Over));
        Assert.Equal("한 번에 500개까지라 2개는 뺐습니다", ToolSend.LeftNote(ToolTable.Find("axi")!, split));
    }

    [Fact]
    public void LastTool_RemembersAndChoosesOneThatIsThere()
    {
        LastTool.Write(" AXP ");
        Assert.Equal("axp", LastTool.Read());
        var tools = Path.Combine(AppContext.BaseDirectory, "tools");
        Directory.CreateDirectory(tools);
        File.WriteAllText(Path.Combine(tools, "AXE.exe"), "");
        try
        {
            Assert.Equal("axe", LastTool.Choose()!.Id);   // AXP 가 없으니 기본 도구
            File.WriteAllText(Path.Combine(tools, "AXP.exe"), "");
            Assert.Equal("axp", LastTool.Choose()!.Id);
        }
        finally { Directory.Delete(tools, true); }
        Assert.Null(LastTool.Choose());
    }

    [Fact]
    public void ToolPaths_ThrowsOnlyInAPackage()
    {
        var dir = Setup.Folder();
        Assert.Equal("AXI.exe", ToolPaths.Resolve("AXI", dir));
        Assert.False(ToolPaths.IsMissing("AXI", dir));
        File.WriteAllText(Path.Combine(dir, "BUILD.txt"), "commit=abc");
        var missing = Assert.Throws<BundledToolMissingException>(() => ToolPaths.Resolve("AXI", dir));
        Assert.Equal(("AXI", Path.Combine(dir, "tools", "AXI.exe")), (missing.Tool, missing.FileName));
        Assert.True(ToolPaths.IsMissing("AXI", dir));
        File.WriteAllText(Path.Combine(dir, "AXI.exe"), "");
        Assert.Equal(Path.Combine(dir, "AXI.exe"), ToolPaths.Resolve("AXI", dir));
    }
}
