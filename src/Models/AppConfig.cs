/*
 * Holds the launcher's global settings as plain properties, each starting at a default on a new
 * instance: game, Java and mod locations, memory, window, download, theme, animation and update
 * options.
 */
namespace JaldaVo.Models;

public class AppConfig
{
    public string GamePath { get; set; } = string.Empty;
    public bool IsMicrosoftLoggedIn { get; set; }
    public string LastUsername { get; set; } = string.Empty;
    public string JavaPath { get; set; } = string.Empty;
    public int GlobalRamMb { get; set; } = 4096;
    public bool FullScreen { get; set; } = false;
    public string DownloadSource { get; set; } = "official";
    public int MaxDownloadThreads { get; set; } = 64;
    public string ThemeColor { get; set; } = "#1772E2";
    public string ModsPath { get; set; } = string.Empty;
    public bool IsolateAllVersions { get; set; } = false;
    public string JvmArguments { get; set; } = string.Empty;
    public int WindowWidth { get; set; } = 854;
    public int WindowHeight { get; set; } = 480;
    public string ModSort { get; set; } = "relevance";
    public string GcMode { get; set; } = "auto";
    public bool EnableAnimations { get; set; } = true;
    /// <summary>
    /// The forms that UpdateService.ResolveCandidates accepts for its configured source are a URL,
    /// a path to a .json file or a folder.
    /// </summary>
    public string UpdateSource { get; set; } = "https://launcher-updates.example/version.json";
}
