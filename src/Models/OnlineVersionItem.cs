/*
 * Rows for online game versions and projects, with read-only properties that turn raw fields into
 * display text.
 */
namespace JaldaVo.Models;

public class OnlineVersionItem
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public bool IsInstalled { get; set; }

    /// <summary>
    /// Known type codes map to Chinese labels and unknown codes show unchanged; the installed
    /// suffix is added after either.
    /// </summary>
    public string TypeDisplay => Type switch
    {
        "release" => "正式版",
        "snapshot" => "快照版",
        "old_alpha" => "远古 Alpha",
        "old_beta" => "远古 Beta",
        _ => Type
    } + (IsInstalled ? " · 已安装" : "");

    /// <summary>
    /// A name starting with the warning sign marks an unavailable version, which changes the action
    /// text and turns IsActionEnabled false.
    /// </summary>
    public string ActionText => Name.StartsWith("⚠") ? "暂不可用" : (IsInstalled ? "重新安装" : "下载此版本");
    public bool IsActionEnabled => !Name.StartsWith("⚠");
}

public class ProjectItem
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string IconUrl { get; set; } = string.Empty;
    public string Tags { get; set; } = string.Empty;
    public string Downloads { get; set; } = string.Empty;
}
