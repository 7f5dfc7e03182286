// 보내기의 예 — 도구 id 와 경로를 받아, 그 도구가 받는 것과 토스트에 뜰 줄을 적는다.
// 쓰는 법: dotnet run --project examples/SendSplit -- axi ~/Pictures/a.png ~/Videos/b.mp4
using AX;

if (args.Length < 2 || ToolTable.Find(args[0]) is not { } tool)
{
    Console.Error.WriteLine("쓰는 법: SendSplit <" + string.Join("|", ToolTable.All.Select(t => t.Id)) + "> <경로>...");
    return 2;
}
var split = ToolSend.Split(tool.Id, args.Skip(1));
foreach (var path in split.Accepted) Console.WriteLine("받음 · " + path);
Console.WriteLine(ToolSend.Action(tool, split));
if (ToolSend.LeftNote(tool, split) is { } note) Console.WriteLine(note);
return 0;
