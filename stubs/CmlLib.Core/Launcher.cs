// Stands in for CmlLib.Core's launcher, which no registry here serves: a plain stand-in that fetches a version's
// client jar and starts it with java; the library's version, library, asset and argument handling is not rebuilt.
using System.Diagnostics;
using System.Text.Json.Nodes;
using CmlLib.Core.Auth;
using CmlLib.Core.Downloader;
using CmlLib.Core.Version;

namespace CmlLib.Core.Auth
{
    public class MSession(string username, string accessToken, string uuid)
    {
        public string Username { get; } = username;
        public string AccessToken { get; } = accessToken;
        public string UUID { get; } = uuid;
    }
}

namespace CmlLib.Core.Version
{
    public class MVersionMetadata(string name) { public string Name { get; } = name; }
}

namespace CmlLib.Core
{
    public class MinecraftPath(string basePath) { public string BasePath { get; } = basePath; }

    public class MLaunchOption { public MSession? Session { get; set; } }

    public class CMLauncher(MinecraftPath path)
    {
        public IDownloader FileDownloader { get; set; } = new AsyncParallelDownloader();
        public event Action<DownloadFileChangedEventArgs>? FileChanged;
        string Versions => Path.Combine(path.BasePath, "versions");

        /// <summary>
        /// This stub lists only the folders under versions, while CmlLib.Core's launcher also
        /// merges in Mojang's remote version list.
        /// </summary>
        public IEnumerable<MVersionMetadata> GetAllVersions() =>
            Directory.Exists(Versions) ? Directory.GetDirectories(Versions).Select(d => new MVersionMetadata(Path.GetFileName(d))) : [];

        public async Task<Process> CreateProcessAsync(string versionName, MLaunchOption option)
        {
            var progress = new Progress<DownloadFileChangedEventArgs>(e => FileChanged?.Invoke(e));
            string dir = Path.Combine(Versions, versionName), jar = Path.Combine(dir, versionName + ".jar");
            var json = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, versionName + ".json")))!;
            if (!File.Exists(jar)) await FileDownloader.DownloadFiles([new DownloadFile(jar, (string)json["downloads"]!["client"]!["url"]!) { Type = MFile.Minecraft, Name = versionName }], progress, null);
            var s = option.Session!;
            return new Process { StartInfo = new ProcessStartInfo("java", ["-cp", jar, (string)json["mainClass"]!, "--username", s.Username, "--uuid", s.UUID,
                "--accessToken", s.AccessToken, "--version", versionName, "--gameDir", path.BasePath]) };
        }
    }
}
