/*
 * Tests JavaLocator and JavaInstaller, both of which read process-wide state. The locator test
 * points JAVA_HOME at a temp folder and restores the variable afterwards. The installer test
 * serves a zipped JRE at the URL the installer builds from AdoptiumApi, then deletes the install
 * folder.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using JaldaVo.Services;

namespace JaldaVo.Tests;

public class JavaTests
{
    [Fact]
    public void LocatorFindsJavaUnderJavaHomeAndPrefersAnExistingChoice()
    {
        using var home = new TempDir();
        string java = home.Write("bin/java.exe", "");
        string? saved = Environment.GetEnvironmentVariable("JAVA_HOME");
        Environment.SetEnvironmentVariable("JAVA_HOME", home.Path);
        try
        {
            Assert.Contains(java, JavaLocator.FindAll());
            // A chosen path that does not exist falls back to the first candidate that FindAll
            // returns.
            Assert.Equal(JavaLocator.FindAll()[0], JavaLocator.Find(Path.Combine(home.Path, "missing.exe")));
            string chosen = home.Write("other/java.exe", "");
            // An existing chosen path is returned unchanged.
            Assert.Equal(chosen, JavaLocator.Find(chosen));
        }
        finally { Environment.SetEnvironmentVariable("JAVA_HOME", saved); }
    }

    [Fact]
    public async Task InstallerUnpacksTheServedZipSoTheDefaultJavaExists()
    {
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var entry in new[] { "jdk-21.0.5+11-jre/bin/java.exe", "jdk-21.0.5+11-jre/release" })
                using (var writer = new StreamWriter(archive.CreateEntry(entry).Open())) writer.Write(entry);
        }
        using var server = new LocalServer();
        // The served URL embeds aarch64 or x64 from the host architecture, so it matches what the
        // installer requests.
        string arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "aarch64" : "x64";
        server.Files[$"/v3/binary/latest/21/ga/windows/{arch}/jre/hotspot/normal/eclipse"] = zip.ToArray();
        JavaInstaller.AdoptiumApi = server.Url + "v3/";
        long last = 0, total = 0;
        try
        {
            await JavaInstaller.InstallAsync((done, all) => (last, total) = (done, all));

            Assert.Equal("jdk-21.0.5+11-jre/bin/java.exe", File.ReadAllText(JavaInstaller.DefaultJavaPath));
            // The last progress report must give the full archive length for both the done and the
            // total bytes.
            Assert.Equal((zip.Length, zip.Length), (last, total));
            // Under JavaDir, the locator must find exactly one Java: the default path.
            Assert.Equal([JavaInstaller.DefaultJavaPath], JavaLocator.FindAll().Where(p => p.StartsWith(JavaInstaller.JavaDir)));
        }
        finally { Directory.Delete(JavaInstaller.JavaDir, true); }
    }
}
