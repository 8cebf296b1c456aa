namespace JaldaVo.Services;

/// <summary>系统内存检测。</summary>
public static class MemoryDetector
{
    /// <summary>返回（总内存 MB，建议的最大游戏内存 MB）；无法检测时总内存为 0。</summary>
    public static (int totalMb, int recommendedMaxMb) Detect()
    {
        long bytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        if (bytes <= 0) return (0, 0);
        int total = (int)(bytes / 1024 / 1024);
        // 给系统与其他程序留出约 2 GB，至少 1 GB 给游戏
        return (total, Math.Max(1024, total - 2048));
    }
}
