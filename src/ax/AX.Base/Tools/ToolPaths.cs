/*
 * Looks for a tool's executable in the tools subfolder first, then in the base folder. In a
 * packaged install, marked by BUILD.txt, a missing tool throws. Otherwise the bare file name is
 * returned, leaving the lookup to whoever starts it.
 */
namespace AX;
public static class ToolPaths {
    public static string Executable(string name) => Resolve(name, AppContext.BaseDirectory);

    public static string Resolve(string name, string baseDirectory) {
        var inTools = Path.Combine(baseDirectory, "tools", name + ".exe");
        if (File.Exists(inTools)) return inTools;
        var inRoot = Path.Combine(baseDirectory, name + ".exe");
        if (File.Exists(inRoot)) return inRoot;
        // The exception carries the expected tools-folder path, not the base-folder path.
        if (IsPackage(baseDirectory)) throw new BundledToolMissingException(name, inTools);
        return name + ".exe";
    }

    public static bool IsMissing(string name) => IsMissing(name, AppContext.BaseDirectory);

    /// <summary>
    /// Mirrors Resolve's search without throwing: true only in a package where neither location
    /// holds the file.
    /// </summary>
    public static bool IsMissing(string name, string baseDirectory) =>
        IsPackage(baseDirectory)
        && !File.Exists(Path.Combine(baseDirectory, "tools", name + ".exe"))
        && !File.Exists(Path.Combine(baseDirectory, name + ".exe"));

    public static bool IsPackage(string baseDirectory) =>
        File.Exists(Path.Combine(baseDirectory, "BUILD.txt"));
}

public sealed class BundledToolMissingException : FileNotFoundException {
    public BundledToolMissingException(string tool, string path)
        : base($"{tool} 프로그램이 설치 묶음에 없습니다", path) => Tool = tool;

    public string Tool { get; }
}
