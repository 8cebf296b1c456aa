/*
 * Opens a search for a keyword on one of three video platforms, either through the platform's
 * desktop client, when its URL scheme is registered in the Windows registry, or in the default
 * browser. Callers can try TryOpenClient first and fall back to OpenWebSearch when it returns
 * false.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace JaldaVo.Services;

/// <summary>抖音 / 快手 / 哔哩哔哩：检测客户端协议，拉起客户端或在浏览器中搜索。</summary>
public static class SocialLinkService
{
    private static string? Protocol(string platform) => platform switch
    {
        "douyin" => "snssdk1128",
        "kuaishou" => "kwai",
        "bilibili" => "bilibili",
        _ => null
    };

    /// <summary>客户端的 URL 协议是否已在 HKCR 注册（仅 Windows）。</summary>
    public static bool IsClientInstalled(string platform)
    {
        if (!OperatingSystem.IsWindows() || Protocol(platform) is not { } protocol) return false;
        try
        {
            using var key = Registry.ClassesRoot.OpenSubKey(protocol);
            // A scheme counts as registered only if its key carries a URL Protocol value.
            return key?.GetValue("URL Protocol") != null;
        }
        catch { return false; }
    }

    public static bool TryOpenClient(string platform, string keyword, out string usedProtocol)
    {
        // usedProtocol is set even on failure and is empty for an unknown platform, which also
        // fails the install check.
        usedProtocol = Protocol(platform) ?? "";
        if (!IsClientInstalled(platform)) return false;
        try
        {
            Open($"{usedProtocol}://search?keyword={Uri.EscapeDataString(keyword)}");
            return true;
        }
        catch { return false; }
    }

    public static void OpenWebSearch(string platform, string keyword)
    {
        string k = Uri.EscapeDataString(keyword);
        Open(platform switch
        {
            "douyin" => $"https://www.douyin.com/search/{k}",
            "kuaishou" => $"https://www.kuaishou.com/search/video?searchKey={k}",
            "bilibili" => $"https://search.bilibili.com/all?keyword={k}",
            _ => throw new ArgumentException("未知平台：" + platform, nameof(platform))
        });
    }

    private static void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}
