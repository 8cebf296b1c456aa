/*
 * Downloads the latest Temurin 21 JRE zip for the machine's architecture into a uniquely named
 * scratch folder under JavaDir, reporting byte progress. It then extracts the zip, locates
 * bin\java.exe and moves that JRE's root folder to temurin-21-jre, replacing any earlier install.
 * The scratch folder is deleted whether or not the install succeeds.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;

namespace JaldaVo.Services;

/// <summary>下载 Temurin 21 JRE 到启动器旁的 java 目录。</summary>
public static class JavaInstaller
{
    internal static string AdoptiumApi = "https://api.adoptium.net/v3/";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    public static string JavaDir => Path.Combine(AppContext.BaseDirectory, "java");

    /// <summary>安装后的 java.exe。</summary>
    public static string DefaultJavaPath => Path.Combine(JavaDir, "temurin-21-jre", "bin", "java.exe");

    public static async Task InstallAsync(Action<long, long> progress, CancellationToken cancellationToken = default)
    {
        string arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "aarch64" : "x64";
        string url = $"{AdoptiumApi}binary/latest/21/ga/windows/{arch}/jre/hotspot/normal/eclipse";
        // A fresh GUID name keeps separate runs apart, and keeping the folder inside JavaDir keeps
        // the final Directory.Move on one volume.
        string work = Path.Combine(JavaDir, ".download-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            string zip = Path.Combine(work, "jre.zip");
            using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                // total is 0 when the server sends no length; progress gets running totals, e.g.
                // after two full reads done is 163840.
                long total = response.Content.Headers.ContentLength ?? 0, done = 0;
                await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var output = File.Create(zip);
                var buffer = new byte[81920];
                int read;
                while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    progress(done += read, total);
                }
            }

            string unpacked = Path.Combine(work, "unpacked");
            ZipFile.ExtractToDirectory(zip, unpacked);
            string java = Directory.EnumerateFiles(unpacked, "java.exe", SearchOption.AllDirectories)
                .FirstOrDefault(f => Path.GetFileName(Path.GetDirectoryName(f)) == "bin")
                ?? throw new InvalidDataException("下载的压缩包中没有 bin\\java.exe");
            // home is JavaDir\temurin-21-jre; an existing one is deleted first because
            // Directory.Move fails on an existing target.
            string home = Path.GetDirectoryName(Path.GetDirectoryName(DefaultJavaPath)!)!;
            if (Directory.Exists(home)) Directory.Delete(home, true);
            // Moves the folder two levels above java.exe, which is the JRE root inside the
            // archive.
            Directory.Move(Path.GetDirectoryName(Path.GetDirectoryName(java)!)!, home);
        }
        finally
        {
            try { Directory.Delete(work, true); } catch { }
        }
    }
}
