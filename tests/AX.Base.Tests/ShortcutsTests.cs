/*
 * Tests the shortcut table: whether two shortcut ids clash according to the areas they listen in,
 * and how the global keys split into recording keys and screenshot keys.
 */
namespace AX.Tests;

public class ShortcutsTests
{
    [Theory]
    [InlineData("player.play", "player.mute", true)]      // 플레이어 영역끼리
    [InlineData("player.play", "edit.play", false)]       // 플레이어 키와 편집 키
    [InlineData("edit.play", "edit.delete", true)]        // 어디서나와 타임라인
    [InlineData("media.trash", "edit.delete", false)]     // 미디어 목록과 타임라인
    [InlineData("session.send.shot", "player.play", true)] // 플레이어에서도 듣는 것
    [InlineData("nope", "edit.play", true)]               // 모르는 id
    public void Clash_TellsWhereTwoKeysMeet(string a, string b, bool clash) =>
        Assert.Equal(clash, Shortcuts.Clash(a, b));

    [Fact]
    public void GlobalOnes_AndShotOnes_SplitTheGlobalKeys()
    {
        // Assert.Equal compares the two sequences element by element, so the table must yield
        // these ids in exactly this order.
        Assert.Equal(["record.start", "record.stop", "record.pause", "record.resume"], Shortcuts.GlobalOnes.Select(s => s.Id));
        Assert.Equal(["shot.capture", "shot.lastRegion"], Shortcuts.ShotOnes.Select(s => s.Id));
        Assert.Equal("Ctrl+Shift+S", Shortcuts.Find("shot.capture")!.Default);
    }
}
