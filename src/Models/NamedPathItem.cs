/*
 * Pairs a display name with a path string.
 */
namespace JaldaVo.Models;

public class NamedPathItem
{
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
}
