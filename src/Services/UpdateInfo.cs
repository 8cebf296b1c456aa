namespace JaldaVo.Services;

/// <summary>更新源 version.json 中的版本信息。</summary>
public class UpdateInfo
{
    public string Version { get; set; } = string.Empty;
    public string InstallerUrl { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Notes { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;
}
