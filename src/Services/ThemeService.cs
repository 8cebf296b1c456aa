/*
 * Parses the configured color and stores two brushes in application resources; an unparsable or
 * non-color value leaves the current brushes untouched.
 */
using System.Windows;
using System.Windows.Media;
using JaldaVo.Models;

namespace JaldaVo.Services;

/// <summary>主题色：写入应用资源 ThemeColor / HoverColor，界面以 DynamicResource 引用即时生效。</summary>
public static class ThemeService
{
    public static void ApplyFromConfig(AppConfig config)
    {
        object? parsed;
        try { parsed = ColorConverter.ConvertFromString(config.ThemeColor); }
        catch (FormatException) { return; }
        if (parsed is not Color color) return;
        var resources = Application.Current.Resources;
        resources["ThemeColor"] = new SolidColorBrush(color);
        // HoverColor reuses the RGB with a fixed alpha of 0x22, so it is a faint tint of the theme
        // color.
        resources["HoverColor"] = new SolidColorBrush(Color.FromArgb(0x22, color.R, color.G, color.B));
    }

    public static void SaveAndApply(AppConfig config, string colorHex)
    {
        config.ThemeColor = colorHex;
        ApplyFromConfig(config);
    }
}
