/*
 * Per-version launch settings; isolation defaults to on here, whereas AppConfig.IsolateAllVersions
 * defaults to off.
 */
namespace JaldaVo.Models;

public class VersionConfig
{
    public bool IsVersionIsolated { get; set; } = true;
    public int RamMb { get; set; } = 4096;
    public string JavaPath { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
