/*
 * Defines the app's shortcut catalog: each ShortcutDef pairs a stable id with a group heading, a
 * display label, a default key text, a scope, a listening area and an InPlayer flag. Shortcuts.All
 * is the one list of those defaults. GlobalOnes and ShotOnes are filtered from All once, when the
 * class is first used. Find looks an entry up by id. Clash decides whether two entries can be
 * heard in the same place, so that only such pairs count as using the same key twice.
 */
namespace AX;

/// <summary>
/// 단축키 카탈로그 — 두 갈래가 있다: 전역은 앱이 숨어 있어도 듣고, 창별은 그
/// 창이 맨 앞일 때만 듣는다. 기본값은 여기 한 곳에만 적는다.
/// 저장된 값이 없으면 여기의 기본값이다.
/// </summary>
public sealed record ShortcutDef(
    string Id, string Group, string Label,
    string Default, ShortcutScope Scope,
    ShortcutArea Area = ShortcutArea.Anywhere,
    bool InPlayer = false);

/// <summary>어디서 듣는가 — 전역은 앱이 숨어 있어도, 창별은 그 창이 맨 앞일 때만.</summary>
public enum ShortcutScope { Global, Window }

/// <summary>창 안에서 듣는 자리 — 어디서나 · 타임라인 · 미디어 목록 · 플레이어.</summary>
public enum ShortcutArea { Anywhere, Timeline, MediaList, Player }

/// <summary>
/// Static catalog. Every lookup and filter here reads the same All array, so an entry added to All
/// shows up in Find, Clash and the two global lists without further wiring.
/// </summary>
public static class Shortcuts
{
    /// <summary>
    /// These strings are the Group value of each entry, and they are also the text shown as its
    /// heading. GlobalOnes and ShotOnes split the global entries by comparing Group with Shot, so
    /// any other group given the same string as Shot would have its global entries moved into
    /// ShotOnes.
    /// </summary>
    public const string Record = "녹화", Shot = "이미지", Edit = "편집 창";
    public const string Session = "창 전환", Media = "미디어 목록", Player = "플레이어";
    public const string Explorer = "LIST EXPLORER";
    public const string Inspector = "인스펙터";

    /// <summary>
    /// Arguments are positional: after Scope come Area and then InPlayer. The media entries pass
    /// false positionally for InPlayer. An empty Default, as in edit.frameImage and
    /// player.frameImage, means no key is bound by default. Some keys appear more than once (Space
    /// for edit.play and player.play, ← for edit.prev and player.seekBack, Delete for edit.delete
    /// and media.trash); Clash returns false for each of those pairs, so they are not treated as
    /// conflicts. Find returns the first match, so an id repeated here would hide the later entry.
    /// </summary>
    public static readonly IReadOnlyList<ShortcutDef> All = new[]
    {
        new ShortcutDef("record.start", Record, "녹화 시작", "F8", ShortcutScope.Global),
        new ShortcutDef("record.stop", Record, "녹화 종료", "F9", ShortcutScope.Global),
        new ShortcutDef("record.pause", Record, "일시 중지", "Shift+F8", ShortcutScope.Global),
        new ShortcutDef("record.resume", Record, "일시 중지 재개", "Shift+F9", ShortcutScope.Global),
        new ShortcutDef("shot.capture", Shot, "이미지 영역 캡처 · 어디서나", "Ctrl+Shift+S", ShortcutScope.Global),
        new ShortcutDef("shot.lastRegion", Shot, "마지막 영역 캡처 · 어디서나", "Ctrl+Shift+F11", ShortcutScope.Global),
        new ShortcutDef("edit.in", Edit, "구간 시작을 재생 위치로", "[", ShortcutScope.Window),
        new ShortcutDef("edit.out", Edit, "구간 끝을 재생 위치로", "]", ShortcutScope.Window),
        new ShortcutDef("edit.selectionStart", Edit, "선택 범위 시작 · 플레이어 구간 시작", "I", ShortcutScope.Window, InPlayer: true),
        new ShortcutDef("edit.selectionEnd", Edit, "선택 범위 끝 · 플레이어 구간 끝", "O", ShortcutScope.Window, InPlayer: true),
        new ShortcutDef("edit.play", Edit, "재생 · 정지", "Space", ShortcutScope.Window),
        new ShortcutDef("edit.prev", Edit, "한 프레임 뒤로", "←", ShortcutScope.Window),
        new ShortcutDef("edit.next", Edit, "한 프레임 앞으로", "→", ShortcutScope.Window),
        new ShortcutDef("edit.export", Edit, "내보내기", "Ctrl+E", ShortcutScope.Window),
        new ShortcutDef("edit.frameImage", Edit, "지금 장면을 그림으로 저장(캡처 폴더) · 기본 키 없음", "", ShortcutScope.Window),
        new ShortcutDef("edit.undo", Edit, "되돌리기 · 클립 · 구간 · 선택 범위 · 자막 · 트랙 편집", "Ctrl+Z", ShortcutScope.Window),
        new ShortcutDef("edit.redo", Edit, "되돌린 것 다시 하기", "Ctrl+Shift+Z", ShortcutScope.Window),
        new ShortcutDef("edit.save", Edit, "프로젝트 저장(.axe)", "Ctrl+S", ShortcutScope.Window),
        new ShortcutDef("edit.saveAs", Edit, "프로젝트 다른 이름으로 저장", "Ctrl+Alt+S", ShortcutScope.Window),
        new ShortcutDef("edit.delete", Edit, "고른 클립 빼기 · 틈을 남긴다", "Delete", ShortcutScope.Window, ShortcutArea.Timeline),
        new ShortcutDef("edit.rippleDelete", Edit, "고른 클립 당겨 빼기 · 뒤 클립을 당긴다", "Shift+Delete", ShortcutScope.Window, ShortcutArea.Timeline),
        new ShortcutDef("edit.split", Edit, "재생헤드에서 클립 자르기 · 블레이드 단추가 이 모양으로", "Ctrl+B", ShortcutScope.Window, ShortcutArea.Timeline),
        new ShortcutDef("edit.toolSelect", Edit, "선택 도구", "A", ShortcutScope.Window, ShortcutArea.Timeline),
        new ShortcutDef("edit.toolBlade", Edit, "블레이드 도구 · 타임라인에서 누른 자리를 자른다", "B", ShortcutScope.Window, ShortcutArea.Timeline),
        new ShortcutDef("edit.snap", Edit, "스냅 켜고 끄기", "S", ShortcutScope.Window, ShortcutArea.Timeline),
        new ShortcutDef("edit.copy", Edit, "고른 클립 복사 · 자막 포함", "Ctrl+C", ShortcutScope.Window, ShortcutArea.Timeline),
        new ShortcutDef("edit.paste", Edit, "복사한 클립을 재생헤드에 붙여넣기", "Ctrl+V", ShortcutScope.Window, ShortcutArea.Timeline),
        new ShortcutDef("session.shot", Session, "이미지 창으로", "Ctrl+1", ShortcutScope.Window, InPlayer: true),
        new ShortcutDef("session.capture", Session, "캡처 창으로", "Ctrl+2", ShortcutScope.Window, InPlayer: true),
        new ShortcutDef("session.edit", Session, "편집 창으로", "Ctrl+3", ShortcutScope.Window, InPlayer: true),
        new ShortcutDef("session.player", Session, "플레이어 창으로", "Ctrl+4", ShortcutScope.Window, InPlayer: true),
        new ShortcutDef("session.next", Session, "다음 도구 창으로(차례대로 돌기)", "Ctrl+Tab", ShortcutScope.Window, InPlayer: true),
        new ShortcutDef("session.send.shot", Session, "고른 것을 이미지 창으로 보내기", "Ctrl+Shift+1", ShortcutScope.Window, InPlayer: true),
        new ShortcutDef("session.send.edit", Session, "고른 것을 편집 창으로 보내기", "Ctrl+Shift+3", ShortcutScope.Window, InPlayer: true),
        new ShortcutDef("session.send.player", Session, "고른 것을 플레이어로 보내기", "Ctrl+Shift+4", ShortcutScope.Window, InPlayer: true),
        new ShortcutDef("media.hide", Media, "목록에서만 빼기 · 파일은 그대로", "Ctrl+Delete", ShortcutScope.Window, ShortcutArea.MediaList, false),
        new ShortcutDef("media.trash", Media, "휴지통으로 보내기 · 고른 것 모두", "Delete", ShortcutScope.Window, ShortcutArea.MediaList, false),
        new ShortcutDef("media.duplicate", Media, "복제", "Ctrl+D", ShortcutScope.Window, ShortcutArea.MediaList, false),
        new ShortcutDef("explorer.panel", Explorer, "LIST EXPLORER 패널 접기 · 펴기", "Tab", ShortcutScope.Window),
        new ShortcutDef("inspector.panel", Inspector, "오른쪽 인스펙터 접기 · 펴기", "Shift+Tab", ShortcutScope.Window),
        new ShortcutDef("player.play", Player, "재생 · 일시 중지", "Space", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.seekBack", Player, "5초 뒤로", "←", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.seekForward", Player, "5초 앞으로", "→", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.seekBackShort", Player, "1초 뒤로", "Shift+←", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.seekForwardShort", Player, "1초 앞으로", "Shift+→", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.seekBackLong", Player, "30초 뒤로", "Ctrl+←", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.seekForwardLong", Player, "30초 앞으로", "Ctrl+→", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.frameBack", Player, "한 장면 뒤로 · 누르고 있으면 빠르게", ",", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.frameForward", Player, "한 장면 앞으로 · 누르고 있으면 빠르게", ".", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.frameImage", Player, "현재 장면을 그림으로 저장(캡처 폴더) · 기본 키 없음", "", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.volumeUp", Player, "볼륨 올리기", "↑", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.volumeDown", Player, "볼륨 내리기", "↓", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.mute", Player, "소리 끄기 · 켜기", "M", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.prevFile", Player, "이전 파일", "PageUp", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.nextFile", Player, "다음 파일", "PageDown", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.faster", Player, "빠르게(0.1배씩)", "C", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.slower", Player, "느리게(0.1배씩)", "X", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.normalSpeed", Player, "1.0배 속도로", "Z", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.subtitle", Player, "자막 바꾸기", "S", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.fullscreen", Player, "전체 화면", "Enter", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.fullscreenAlt", Player, "전체 화면 · 둘째 키", "F", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.leaveFullscreen", Player, "전체 화면 끝내기(전체 화면일 때)", "Esc", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.fitVideo", Player, "원본 크기로", "R", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.size50", Player, "창 크기 50%", "1", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.size100", Player, "창 크기 100%", "2", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.size150", Player, "창 크기 150%", "3", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.size200", Player, "창 크기 200%", "4", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.sizeDesktop", Player, "바탕화면 크기", "5", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.playlist", Player, "재생 목록 열기 · 닫기", "L", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.rename", Player, "재생 목록 폴더 이름 바꾸기", "F2", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.open", Player, "파일 열기", "Ctrl+O", ShortcutScope.Window, ShortcutArea.Player),
        new ShortcutDef("player.clearSelection", Player, "구간 지우기", "P", ShortcutScope.Window, ShortcutArea.Player),
    };

    /// <summary>앱이 숨어 있어도 듣는 조작(녹화 따위) — 이미지 캡처는 빼고 따로 둔다.</summary>
    public static IReadOnlyList<ShortcutDef> GlobalOnes { get; } = All
        .Where(s => s.Scope == ShortcutScope.Global && s.Group != Shot).ToArray();

    /// <summary>이미지 캡처 도구의 전역 조작.</summary>
    public static IReadOnlyList<ShortcutDef> ShotOnes { get; } = All
        .Where(s => s.Scope == ShortcutScope.Global && s.Group == Shot).ToArray();

    /// <summary>id 로 찾은 정의 — 없으면 null.</summary>
    public static ShortcutDef? Find(string id)
        => All.FirstOrDefault(s => s.Id == id);

    /// <summary>
    /// 두 정의가 같은 자리에서 마주치는가 — 플레이어 창에서는 플레이어 영역의 것,
    /// 플레이어에서도 듣는 것, 전역의 것이 같이 듣는다. 그 밖의 창에서는 같은
    /// 영역이거나 한쪽이 어디서나 듣는 것끼리만 마주친다.
    /// 마주치는 것끼리만 겹침으로 본다.
    /// </summary>
    public static bool Clash(ShortcutDef a, ShortcutDef b)
    {
        // The player window hears every Player-area entry, every InPlayer entry and every global
        // one. Any two of these clash whatever their areas. For example, record.start (F8, global)
        // and player.play (Player area) both pass InPlayerWindow, so this returns true.
        if (InPlayerWindow(a) && InPlayerWindow(b)) return true;
        // Otherwise both entries must be heard outside the player, and their areas must overlap.
        // Anywhere overlaps every area. Example: edit.delete (Timeline) and media.trash
        // (MediaList) both use Delete; neither is Anywhere and the areas differ, so the result is
        // false and they may share the key. explorer.panel (Anywhere, Tab) checked against
        // edit.snap (Timeline) gives true.
        return InEditorWindow(a) && InEditorWindow(b)
            && (a.Area == ShortcutArea.Anywhere || b.Area == ShortcutArea.Anywhere
                || a.Area == b.Area);
    }

    /// <summary>
    /// An entry can pass both this test and InEditorWindow: the session entries have Area Anywhere
    /// with InPlayer true, so they are checked against player keys and editor keys alike. Global
    /// entries are included because, per their scope, they listen regardless of which window is in
    /// front.
    /// </summary>
    private static bool InPlayerWindow(ShortcutDef d) => d.Area == ShortcutArea.Player || d.InPlayer
        || d.Scope == ShortcutScope.Global;

    /// <summary>
    /// Anything not limited to the Player area counts as heard in the editor window, and that
    /// includes global and InPlayer entries.
    /// </summary>
    private static bool InEditorWindow(ShortcutDef d) => d.Area != ShortcutArea.Player;

    /// <summary>
    /// Id overload for callers that hold only ids; it resolves both ids through Find, a linear
    /// search with ordinal comparison.
    /// </summary>
    public static bool Clash(string a, string b)
    {
        var x = Find(a); var y = Find(b);
        // If either id is unknown, the result is true, so an unresolved id is reported as a clash
        // instead of being let through.
        return x is null || y is null || Clash(x, y);
    }
}
