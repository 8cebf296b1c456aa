/*
 * Collects java.exe paths in a fixed order: every copy under the launcher's java folder, then
 * JAVA_HOME\bin, then each PATH entry, then each subfolder of several vendor folders in both
 * Program Files folders. Paths are kept once by full path, ignoring case, and errors on any
 * candidate are skipped. Find returns the preferred path if that file exists, otherwise the first
 * path found.
 */
using System.IO;

namespace JaldaVo.Services;

/// <summary>查找本机 Java：启动器自带目录、JAVA_HOME、PATH 与常见安装目录。</summary>
public static class JavaLocator
{
    public static List<string> FindAll()
    {
        var found = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string file)
        {
            try
            {
                if (File.Exists(file) && seen.Add(Path.GetFullPath(file))) found.Add(Path.GetFullPath(file));
            }
            catch { }
        }

        if (Directory.Exists(JavaInstaller.JavaDir))
            foreach (var f in Directory.EnumerateFiles(JavaInstaller.JavaDir, "java.exe", SearchOption.AllDirectories)) Add(f);
        if (Environment.GetEnvironmentVariable("JAVA_HOME") is { Length: > 0 } home) Add(Path.Combine(home, "bin", "java.exe"));
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            Add(Path.Combine(dir.Trim('"'), "java.exe"));

        var programDirs = new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(Environment.GetFolderPath).Where(d => d.Length > 0).Distinct();
        foreach (var vendor in programDirs.SelectMany(p => new[] { "Java", "Eclipse Adoptium", "Microsoft", "Zulu", "BellSoft", "Amazon Corretto" }
                     .Select(v => Path.Combine(p, v))).Where(Directory.Exists))
        {
            try
            {
                foreach (var jdk in Directory.GetDirectories(vendor)) Add(Path.Combine(jdk, "bin", "java.exe"));
            }
            catch { }
        }
        return found;
    }

    /// <summary>preferred 存在则用它，否则用找到的第一个，都没有时为 null。</summary>
    public static string? Find(string? preferred)
        => !string.IsNullOrWhiteSpace(preferred) && File.Exists(preferred) ? preferred : FindAll().FirstOrDefault();
}
