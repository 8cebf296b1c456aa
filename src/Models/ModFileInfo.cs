/*
 * Plain data holders for mod files: a name and size pair held as text, and download entries
 * grouped under a loader name, each with its own URL, game version, loader and ranking score.
 */
namespace JaldaVo.Models;

public class ModFileInfo
{
    public string Name { get; set; } = string.Empty;
    public string Size { get; set; } = string.Empty;
}

public class ModLoaderGroup
{
    public string LoaderName { get; set; } = string.Empty;
    public List<ModFileItemDetail> Files { get; set; } = new();
}

public class ModFileItemDetail
{
    public string FileName { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string GameVersion { get; set; } = string.Empty;
    public string LoaderName { get; set; } = string.Empty;
    public int PriorityScore { get; set; } = 0; // 隐藏权重分
}
