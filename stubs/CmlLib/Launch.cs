// Stand-in for CmlLib.Core's launch options and offline session (not served by any registry here).
using System.Security.Cryptography;
using System.Text;

namespace CmlLib.Core.ProcessBuilder
{
    public class MArgument(string value)
    {
        public string Value { get; } = value;
    }

    public class MLaunchOption
    {
        public Auth.MSession? Session { get; set; }
        public int MaximumRamMb { get; set; }
        public int ScreenWidth { get; set; }
        public int ScreenHeight { get; set; }
        public bool FullScreen { get; set; }
        public string? JavaPath { get; set; }
        public IEnumerable<MArgument>? ExtraJvmArguments { get; set; }
        /// <summary>Where the game runs and keeps its saves, mods and packs; the game folder when unset.</summary>
        public string? GameDirectory { get; set; }
    }
}

namespace CmlLib.Core.Auth
{
    public class MSession
    {
        public string Username { get; set; } = "";
        public string UUID { get; set; } = "";
        public string AccessToken { get; set; } = "";
        public string UserType { get; set; } = "legacy";
        public string? Xuid { get; set; }

        /// <summary>An offline player: the UUID is derived from the name, so it stays the same across runs.</summary>
        public static MSession CreateOfflineSession(string username)
        {
            var hash = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + username));
            hash[6] = (byte)((hash[6] & 0x0f) | 0x30);
            hash[8] = (byte)((hash[8] & 0x3f) | 0x80);
            return new MSession
            {
                Username = username,
                UUID = Convert.ToHexString(hash).ToLowerInvariant(),
                AccessToken = Guid.NewGuid().ToString("N"),
            };
        }
    }
}
