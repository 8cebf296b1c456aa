/*
 * Reads and writes JSON settings: a global file under the user's application data folder and a
 * per-version file inside each version's folder, which therefore moves or disappears with that
 * folder. Missing or malformed files load as a default object instead of failing.
 */
using System.IO;
using System.Text.Json;
using JaldaVo.Models;

namespace JaldaVo.Services;

/// <summary>全局配置（%AppData%\SGCL）与版本配置（versions\&lt;版本&gt;\ 内，随版本重命名/删除）。</summary>
public static class ConfigService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static string ConfigDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SGCL");
    private static string GlobalConfigPath => Path.Combine(ConfigDir, "config.json");
    private const string VersionConfigName = "sgcl-version.json";

    /// <summary>微软账户缓存文件。</summary>
    public static string AccountStorePath => Path.Combine(ConfigDir, "accounts.json");

    /// <summary>默认游戏目录：启动器旁的 .minecraft。</summary>
    public static string DefaultGamePath() => Path.Combine(AppContext.BaseDirectory, ".minecraft");

    public static AppConfig LoadGlobal()
    {
        var config = Load<AppConfig>(GlobalConfigPath);
        // An empty or whitespace game path, including the one in a fresh default config, falls
        // back to the .minecraft folder beside the executable.
        if (string.IsNullOrWhiteSpace(config.GamePath)) config.GamePath = DefaultGamePath();
        return config;
    }

    public static void SaveGlobal(AppConfig config) => Save(GlobalConfigPath, config);

    public static VersionConfig LoadVersion(string gamePath, string version)
        => Load<VersionConfig>(Path.Combine(gamePath, "versions", version, VersionConfigName));

    public static void SaveVersion(string gamePath, string version, VersionConfig config)
        => Save(Path.Combine(gamePath, "versions", version, VersionConfigName), config);

    /// <summary>目录在系统盘且尚无 versions 时，改用另一块就绪的固定磁盘根下的同名目录。</summary>
    public static string PreferNonSystemDrive(string dir)
    {
        try
        {
            string full = Path.GetFullPath(dir);
            string? systemRoot = Path.GetPathRoot(Environment.SystemDirectory);
            // Leaves dir unchanged if it is not on the system drive or already holds a versions
            // folder; e.g. C:\Games\.minecraft with no versions folder and a ready fixed D: gives
            // D:\.minecraft, keeping only the last path segment.
            if (string.IsNullOrEmpty(systemRoot) || Directory.Exists(Path.Combine(full, "versions"))
                || !string.Equals(Path.GetPathRoot(full), systemRoot, StringComparison.OrdinalIgnoreCase))
                return dir;
            var other = DriveInfo.GetDrives().FirstOrDefault(d => d.DriveType == DriveType.Fixed && d.IsReady
                && !string.Equals(d.RootDirectory.FullName, systemRoot, StringComparison.OrdinalIgnoreCase));
            string name = Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar));
            return other == null || string.IsNullOrEmpty(name) ? dir : Path.Combine(other.RootDirectory.FullName, name);
        }
        catch { return dir; }
    }

    private static T Load<T>(string file) where T : new()
    {
        try
        {
            // A file holding JSON null also yields a new T; only JsonException is swallowed, so
            // read errors such as a locked file still propagate.
            if (File.Exists(file)) return JsonSerializer.Deserialize<T>(File.ReadAllText(file)) ?? new T();
        }
        catch (JsonException) { }
        return new T();
    }

    private static void Save<T>(string file, T value)
    {
        // Creates the target folder first, so saving works before any file exists there.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(value, JsonOptions));
    }
}
