/*
 * Tests UpdateService's update check, installer download and version comparison. CheckAsync is
 * given a folder, a version.json path or a URL, and returns either the parsed info or an error
 * text. DownloadInstallerAsync returns the path of the file it wrote, which the tests delete.
 */
using JaldaVo.Services;

namespace JaldaVo.Tests;

public class UpdateServiceTests
{
    [Fact]
    public async Task CheckReadsALocalVersionJsonAndDownloadsItsInstaller()
    {
        using var site = new TempDir();
        site.Write("setup.exe", "installer");
        site.Write("version.json", """{ "version": "1.2.0", "installer": "setup.exe", "size": 9, "notes": "修复启动" }""");

        var (info, error) = await UpdateService.CheckAsync(site.Path);

        Assert.Null(error);
        // The "installer" name is resolved against the folder.
        Assert.Equal(("1.2.0", Path.Combine(site.Path, "setup.exe"), 9L, "修复启动"), (info!.Version, info.InstallerUrl, info.Size, info.Notes));
        Assert.True(UpdateService.IsNewer(info.Version, "1.0.0"));
        var reported = new List<double>();
        string installer = await UpdateService.DownloadInstallerAsync(info, new SyncProgress<double>(reported.Add));
        Assert.Equal("installer", File.ReadAllText(installer));
        // A local copy reports progress once, at 100.
        Assert.Equal([100.0], reported);
        File.Delete(installer);
    }

    [Fact]
    public async Task InstallerDownloadOverHttpChecksTheAnnouncedSize()
    {
        using var server = new LocalServer();
        // Here the installer comes from a relative "url", resolved against the version.json URL.
        server.Add("/version.json", """{ "version": "2.0", "url": "files/setup.exe", "size": 9 }""");
        server.Add("/files/setup.exe", "installer");

        var (info, _) = await UpdateService.CheckAsync(server.Url + "version.json");

        Assert.Equal(server.Url + "files/setup.exe", info!.InstallerUrl);
        string installer = await UpdateService.DownloadInstallerAsync(info, null);
        Assert.Equal("installer", File.ReadAllText(installer));
        // When the announced size no longer matches the nine served bytes, the download throws
        // IOException.
        info.Size = 99;
        await Assert.ThrowsAsync<IOException>(() => UpdateService.DownloadInstallerAsync(info, null));
    }

    [Fact]
    public async Task MalformedVersionJsonGivesAnError()
    {
        using var site = new TempDir();
        // Without a version field, info is null and the error text is non-empty.
        site.Write("version.json", """{ "notes": "no version" }""");
        var (info, error) = await UpdateService.CheckAsync(Path.Combine(site.Path, "version.json"));
        Assert.Null(info);
        Assert.False(string.IsNullOrEmpty(error));
    }

    [Fact]
    public void IsNewerComparesNumbersIgnoringMissingParts()
    {
        // Parts compare as numbers, so 10 beats 9.
        Assert.True(UpdateService.IsNewer("1.0.10", "1.0.9"));
        // A leading v is ignored.
        Assert.True(UpdateService.IsNewer("v2", "1.9.9"));
        // Missing parts count as equal, so 1.0 is not newer than 1.0.0.
        Assert.False(UpdateService.IsNewer("1.0", "1.0.0"));
        Assert.False(UpdateService.IsNewer("1.0.0", "1.0.1"));
        // A version with a non-numeric suffix is not reported newer, even over 0.9.
        Assert.False(UpdateService.IsNewer("1.0-beta", "0.9"));
    }
}
