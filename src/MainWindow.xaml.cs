/*
 * Lists installed game versions and saved modpack profiles in a picker, saves the player name and
 * a generated UUID to a JSON settings file, and launches the chosen version through CmlLib. A
 * launch builds a launcher rooted at the modpack's instance folder or the default game folder. It
 * plugs in a downloader that first fetches non-resource files with the library's parallel
 * downloader and then fetches resource files itself, reporting progress to a status line. Settings
 * are read once when the window is created and written back on each launch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

using System.Windows.Media.Imaging;
using CmlLib.Core;
using CmlLib.Core.Auth;
using CmlLib.Core.Downloader;
using CmlLib.Core.Version;
using Microsoft.Win32;

namespace MCLauncher;

public class ProfileItem
{
    public BitmapImage? Icon { get; set; }
    public ModpackProfile? Modpack { get; set; }
    /// <summary>
    /// The combo box shows items through ToString, so this makes DisplayName the visible text.
    /// </summary>
    public override string ToString() => DisplayName;
    public string DisplayName { get; set; } = "";
    public string VersionId { get; set; } = "";
}

public class LauncherSettings
{
    public string Username { get; set; } = "Player";
    public string UserUUID { get; set; } = "";
    public string Language { get; set; } = "en-US";
    /// <summary>
    /// Default is the .minecraft folder under roaming AppData.
    /// </summary>
    public string MinecraftPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft");
    public List<ModpackProfile> Modpacks { get; set; } = new List<ModpackProfile>();
}

public class ModpackProfile
{
    public string Name { get; set; } = "";
    public string VersionId { get; set; } = "";
    public string MinecraftVersion { get; set; } = "";
    public string InstancePath { get; set; } = "";
    public string Source { get; set; } = "";
}

public class CustomRobustDownloader : IDownloader
{
    /// <summary>
    /// Passed on to the parallel downloader that handles the non-resource files.
    /// </summary>
    public bool IgnoreInvalidFiles { get; set; } = true;

    public async Task DownloadFiles(DownloadFile[] files, IProgress<DownloadFileChangedEventArgs>? fileProgress, IProgress<ProgressChangedEventArgs>? downloadProgress)
    {
        var normalFiles = new List<DownloadFile>();
        // Resource files are held back here and fetched afterwards by the loop below.
        foreach (var f in files) if (f.Type != MFile.Resource) normalFiles.Add(f);
        
        await new AsyncParallelDownloader { IgnoreInvalidFiles = IgnoreInvalidFiles }.DownloadFiles(normalFiles.ToArray(), fileProgress, downloadProgress);
        
        var resourceFiles = files.Where(x => x.Type == MFile.Resource).ToArray();
        if (resourceFiles.Length > 0)
        {
            // The first report has 0 done, so the total is shown before any resource finishes.
            fileProgress?.Report(new DownloadFileChangedEventArgs(MFile.Resource, this, "", resourceFiles.Length, 0));
            int progressed = 0;
            using var httpClient = new HttpClient();
            // HttpClient.Timeout applies per request, so each resource gets 10 seconds.
            httpClient.Timeout = TimeSpan.FromSeconds(10);
            await Parallel.ForEachAsync(resourceFiles, new ParallelOptions { MaxDegreeOfParallelism = 20 }, async (res, ct) =>
            {
                try
                {
                    // Existing files are skipped by path alone; only missing ones are downloaded.
                    if (!File.Exists(res.Path))
                    {
                        string? dir = Path.GetDirectoryName(res.Path);
                        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir!);
                        // The URL scheme is rewritten from http to https before the request.
                        var bytes = await httpClient.GetByteArrayAsync(res.Url.Replace("http://","https://"), ct).ConfigureAwait(false);
                        File.WriteAllBytes(res.Path, bytes);
                    }
                }
                catch (Exception ex) { try{File.AppendAllText("download_log.txt", $"[Error] {res.Url} -> {ex.Message}\n");}catch{} }
                // Counted even when the download failed, so the count still reaches the total.
                // Interlocked is needed because up to 20 bodies run at once.
                int p = Interlocked.Increment(ref progressed);
                fileProgress?.Report(new DownloadFileChangedEventArgs(MFile.Resource, this, res.Name, resourceFiles.Length, p));
            });
        }
    }
}

public partial class MainWindow : Window
{
    private static readonly string SettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher_settings.json");
    /// <summary>
    /// Runs as a field initializer, before the constructor body; with no file, the defaults are
    /// used.
    /// </summary>
    private readonly LauncherSettings settings = File.Exists(SettingsPath) ? JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(SettingsPath))! : new LauncherSettings();

    public MainWindow()
    {
        InitializeComponent();
        UsernameBox.Text = settings.Username;
        // Each version found under the settings path uses its name as both the label and the
        // launch id.
        foreach (var v in new CMLauncher(new MinecraftPath(settings.MinecraftPath)).GetAllVersions()) ProfileBox.Items.Add(new ProfileItem { DisplayName = v.Name, VersionId = v.Name });
        // Modpacks keep a reference to their profile so a launch can use its instance path.
        foreach (var m in settings.Modpacks) ProfileBox.Items.Add(new ProfileItem { DisplayName = m.Name, VersionId = m.VersionId, Modpack = m });
    }

    private async void Launch_Click(object sender, RoutedEventArgs e)
    {
        if (ProfileBox.SelectedItem is not ProfileItem profile) return;
        settings.Username = UsernameBox.Text;
        // The UUID is created once and saved, so later launches reuse the same identity.
        if (settings.UserUUID == "") settings.UserUUID = Guid.NewGuid().ToString();
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings));
        // A modpack's instance path takes the place of the default game folder.
        var launcher = new CMLauncher(new MinecraftPath(profile.Modpack?.InstancePath ?? settings.MinecraftPath)) { FileDownloader = new CustomRobustDownloader() };
        // Shows the file kind and count, for example "Resource 5/120".
        launcher.FileChanged += f => StatusText.Text = $"{f.FileKind} {f.ProgressedFileCount}/{f.TotalFileCount}";
        // The session has an empty access token and uses the saved name and UUID.
        var process = await launcher.CreateProcessAsync(profile.VersionId, new MLaunchOption { Session = new MSession(settings.Username, "", settings.UserUUID) });
        process.Start();
        StatusText.Text = "Started " + profile.DisplayName;
    }
}
