/*
 * Maps a few Chinese mod names to English search terms for Modrinth queries; BuildQuery trims
 * input only for the lookup and returns the untrimmed raw text when no alias matches.
 */
namespace JaldaVo.Services;

/// <summary>常见模组中文名 → Modrinth 上的英文名。</summary>
public static class ModSearchAliases
{
    /// <summary>
    /// Ordinal ignore-case only matters for Latin letters, e.g. JEI物品管理器 still matches the jei物品管理器
    /// key.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["机械动力"] = "create",
        ["钠"] = "sodium",
        ["锂"] = "lithium",
        ["铱"] = "iris",
        ["光影"] = "iris",
        ["物品管理器"] = "jei",
        ["jei物品管理器"] = "jei",
        ["旅行地图"] = "journeymap",
        ["小地图"] = "xaero's minimap",
        ["暮色森林"] = "twilight forest",
        ["植物魔法"] = "botania",
        ["应用能源"] = "applied energistics 2",
        ["匠魂"] = "tinkers construct",
        ["农夫乐事"] = "farmer's delight",
        ["苹果皮"] = "appleskin",
        ["精妙背包"] = "sophisticated backpacks",
        ["沉浸工程"] = "immersive engineering",
        ["热力膨胀"] = "thermal expansion",
        ["精致存储"] = "refined storage",
        ["模组菜单"] = "mod menu",
        ["连锁采集"] = "ftb ultimine",
        ["虚空"] = "the twilight forest",
    };

    /// <summary>已知中文名换成英文名，否则原样返回。</summary>
    public static string BuildQuery(string raw)
        => Aliases.TryGetValue(raw.Trim(), out var english) ? english : raw;
}
