using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace AX.Tests;

public class ReportTests
{
    static Exception Thrown(bool other = false)
    {
        try
        {
            if (other) throw new InvalidOperationException("고장 2");
            throw new InvalidOperationException("고장 1");
        }
        catch (Exception e) { return e; }
    }

    [Fact]
    public void Reports_AreScrubbedFingerprintedAndTravelAsJson()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var wish = ProblemReport.Feedback(ProblemReport.TopicWish, $"\n  {profile}/clip.mp4 를 {Environment.UserName} 가 열면\n둘째 줄", " me@example.org ", false, "AXE");
        Assert.Equal(("wish", "user", "AXE", "me@example.org"), (wish.Topic, wish.Kind, wish.Tool, wish.Contact));
        Assert.Equal("%USERPROFILE%/clip.mp4 를 <user> 가 열면", wish.Title);
        Assert.DoesNotContain(profile, wish.Comment);
        Assert.Empty(wish.Pc);
        Assert.Equal("첫 줄", ProblemReport.Feedback(ProblemReport.TopicWish, "첫 줄\n" + new string('가', 4500), "", false).Title);

        var (one, two) = (Thrown(), Thrown(other: true));
        var report = ProblemReport.Create("error", "제목", ProblemReport.ExceptionKey(one), [new("예외", one.ToString()), new("빈 칸", " ")], tool: "AXP");
        Assert.Equal(report.Fingerprint, ProblemReport.Create("error", "다른 제목", ProblemReport.ExceptionKey(two), [], tool: "AXP").Fingerprint);
        Assert.NotEqual(report.Fingerprint, ProblemReport.MakeFingerprint("AXP", "error", ProblemReport.ExceptionKey(new AggregateException(new IOException()))));
        Assert.Equal(["예외"], report.Sections.Select(s => s.Name));

        var json = report.ToJson();
        Assert.Contains("\"system\": [", json);
        Assert.Contains(report.Pc, p => p.Key == "프로세서 수" && p.Value == Environment.ProcessorCount.ToString());
        var back = ProblemReport.FromJson(json)!;
        Assert.Equal((report.Id, report.Fingerprint, report.Title), (back.Id, back.Fingerprint, back.Title));
        Assert.Equal(report.Pc, back.Pc);
        Assert.Null(ProblemReport.FromJson("{ 깨짐"));
        Assert.Equal("가나다라…", ProblemReport.FirstLine("\n가나다라마바\n", 5));
    }

    [Fact]
    public void Pack_FitsTheLimit_AndKeepsTheEnd()
    {
        var log = string.Join("\n", Enumerable.Range(0, 40000).Select(i => $"{i} {Guid.NewGuid()}")) + "\n마지막 줄";
        var report = ProblemReport.Create("error", "큰 보고", "key", [new("기록", log), new("짧은", "그대로")], tool: "AXE");
        var packed = report.Pack();
        Assert.InRange(packed.Length, 1, ProblemReport.MaxPackedBytes);
        using var unpacked = new StreamReader(new GZipStream(new MemoryStream(packed), CompressionMode.Decompress));
        var back = ProblemReport.FromJson(unpacked.ReadToEnd())!;
        Assert.StartsWith("…(앞 ", back.Sections[0].Text);
        Assert.EndsWith("마지막 줄", back.Sections[0].Text);
        Assert.Equal("그대로", back.Sections[1].Text);
    }

    [Fact]
    public async Task SendAsync_ToTheReceiver_MarksHandled_AndTellsARefusal()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var kept = Setup.Folder();
        using var receiver = new ReportReceiver($"http://127.0.0.1:{port}/", kept);
        Environment.SetEnvironmentVariable("AX_REPORT_URL", $"http://127.0.0.1:{port}/api/report");
        try
        {
            var report = ProblemReport.Create("error", "보낼 것", "send " + Guid.NewGuid(), [new("예외", "줄")], tool: "AXE");
            ProblemReports.SavePending(report);
            Assert.Contains(ProblemReports.Pending(), p => p.Report.Id == report.Id);

            var id = await ProblemReports.SendAsync(report);
            Assert.True(File.Exists(Path.Combine(kept, id + ".json")));
            Assert.True(ProblemReports.IsHandled(report));
            Assert.DoesNotContain(ProblemReports.Pending(), p => p.Report.Id == report.Id);

            byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3];
            for (var n = 1; n <= ProblemReports.MaxImages; n++) await ProblemReports.SendImageAsync(id, n, jpeg, "AX/1.0 (AXE)");
            await Assert.ThrowsAsync<HttpRequestException>(() => ProblemReports.SendImageAsync(id, 6, jpeg, "AX/1.0 (AXE)"));
            await Assert.ThrowsAsync<HttpRequestException>(() => ProblemReports.SendImageAsync("모름", 1, jpeg, "AX/1.0 (AXE)"));
            await Assert.ThrowsAsync<IOException>(() => ProblemReports.SendImageAsync(id, 1, new byte[ProblemReports.MaxImageBytes + 1], "AX/1.0 (AXE)"));

            Environment.SetEnvironmentVariable("AX_REPORT_URL", $"http://127.0.0.1:{port}/api/nowhere");
            var refused = await Assert.ThrowsAsync<ReportRejectedException>(() => ProblemReports.SendAsync(report));
            Assert.Equal((404, "없는 주소입니다", true), (refused.Status, refused.Error, refused.Permanent));
        }
        finally { Environment.SetEnvironmentVariable("AX_REPORT_URL", null); }
    }

    [Fact]
    public void Pending_KeepsUnsent_DropsBroken_AndAutoSendIsRemembered()
    {
        var report = ProblemReport.Feedback(ProblemReport.TopicBug, "멈춤", "", false, "AXI");
        ProblemReports.SavePending(report);
        var broken = Path.Combine(ProblemReports.Folder!, "pending", "broken.json");
        File.WriteAllText(broken, "{ 깨짐");
        var found = ProblemReports.Pending().Single(p => p.Report.Id == report.Id);
        Assert.Equal("멈춤", found.Report.Comment);
        Assert.False(File.Exists(broken));
        ProblemReports.Discard(found.Path);
        Assert.DoesNotContain(ProblemReports.Pending(), p => p.Report.Id == report.Id);

        Assert.False(ProblemReports.AutoSend);
        ProblemReports.AutoSend = true;
        Assert.True(ProblemReports.AutoSend);
        ProblemReports.AutoSend = false;
        Assert.False(ProblemReports.AutoSend);
    }

    [Fact]
    public void ReadManifest_VersionAndChannel()
    {
        var dir = Setup.Folder();
        string Manifest(string xml) { var p = Path.Combine(dir, Guid.NewGuid() + ".version"); File.WriteAllText(p, xml); return p; }
        Assert.Equal(("1.2.3", "beta"), BuildInfo.ReadManifest(Manifest("<package><metadata><version> 1.2.3 </version><channel>beta</channel></metadata></package>")));
        Assert.Equal(("1.2.3", "win"), BuildInfo.ReadManifest(Manifest("<package><metadata><version>1.2.3</version></metadata></package>")));
        Assert.Null(BuildInfo.ReadManifest(Manifest("<package><metadata>")));
        Assert.Null(BuildInfo.ReadManifest(Manifest("<package><metadata></metadata></package>")));
        Assert.Null(BuildInfo.ReadManifest(Path.Combine(dir, "none.version")));
        Assert.False(BuildInfo.IsBeta);
    }

    [Fact]
    public void HandleUiException_Logs_RunsEmergencyOnce_AndNotifies()
    {
        var runs = new List<string>();
        var notices = new List<string>();
        Action<string> notice = notices.Add;
        CrashGuard.Notice += notice;
        var saving = CrashGuard.OnEmergency("save", runs.Add);
        CrashGuard.OnEmergency("broken", _ => throw new InvalidOperationException("비상 실패")).Dispose();
        try
        {
            var error = Thrown();
            CrashGuard.HandleUiException(error);
            saving.Dispose();
            CrashGuard.RunEmergency("again");
            Assert.Equal(["exception"], runs);
            Assert.Equal("예상하지 못한 오류가 났습니다 · " + error.Message + " · 기록: " + CrashGuard.LogPath, notices.Single());
            Assert.Contains(error.Message, File.ReadAllText(CrashGuard.LogPath));
        }
        finally { CrashGuard.Notice -= notice; }
    }

    [Fact]
    public void CrashMarker_FindsRunsThatDied_AndReleasesOnce()
    {
        var running = Path.Combine(ProblemReports.Folder!, "running");
        var json = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        CrashMarker.Start();
        CrashMarker.RecordFatal(new InvalidOperationException("마지막 오류"));
        var mine = JsonSerializer.Deserialize<CrashMarker.Marker>(File.ReadAllText(Directory.GetFiles(running, "*.json").Single()), json)!;
        Assert.Equal((CrashGuard.Tool, Environment.ProcessId), (mine.Tool, mine.Pid));
        Assert.Contains("마지막 오류", mine.Fatal);
        Assert.Empty(CrashMarker.ClaimDead());   // 살아 있는 이 실행은 아니다

        using var gone = Process.Start("true")!;
        gone.WaitForExit();
        var dead = Path.Combine(running, $"axe-{gone.Id}.json");
        File.WriteAllText(dead, JsonSerializer.Serialize(mine with { Tool = "AXE", Pid = gone.Id }, json));
        var claimed = CrashMarker.ClaimDead().Single();
        Assert.Equal((gone.Id, mine.Fatal), (claimed.Mark.Pid, claimed.Mark.Fatal));
        Assert.False(File.Exists(dead));

        CrashMarker.Release(claimed.Claimed, claimed.Mark, retry: true);
        var again = CrashMarker.ClaimDead().Single();
        Assert.Equal(1, again.Mark.Checks);
        CrashMarker.Release(again.Claimed, again.Mark, retry: true);
        Assert.Empty(CrashMarker.ClaimDead());

        CrashMarker.End();
        Assert.Empty(Directory.GetFiles(running));
    }
}
