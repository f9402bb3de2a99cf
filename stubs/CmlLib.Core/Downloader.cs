// Stands in for CmlLib.Core's downloader, which no registry here serves: only the members the launcher calls.
using System.ComponentModel;

namespace CmlLib.Core.Downloader;

public enum MFile { Minecraft, Resource }

public class DownloadFile(string path, string url)
{
    public MFile Type { get; set; }
    public string Name { get; set; } = "";
    public string Path { get; } = path;
    public string Url { get; } = url;
}

public class DownloadFileChangedEventArgs : EventArgs
{
    /// <summary>
    /// In this stub the source and file name arguments are dropped, so these args expose no Source
    /// or FileName, unlike CmlLib.Core's class, which carries both.
    /// </summary>
    public DownloadFileChangedEventArgs(MFile kind, object source, string? fileName, int total, int progressed) { FileKind = kind; TotalFileCount = total; ProgressedFileCount = progressed; }
    public MFile FileKind { get; }
    public int TotalFileCount { get; }
    public int ProgressedFileCount { get; }
}

public interface IDownloader
{
    Task DownloadFiles(DownloadFile[] files, IProgress<DownloadFileChangedEventArgs>? fileProgress, IProgress<ProgressChangedEventArgs>? downloadProgress);
}

public class AsyncParallelDownloader : IDownloader
{
    public bool IgnoreInvalidFiles { get; set; }

    public async Task DownloadFiles(DownloadFile[] files, IProgress<DownloadFileChangedEventArgs>? fileProgress, IProgress<ProgressChangedEventArgs>? downloadProgress)
    {
        int done = 0;
        using var http = new HttpClient();
        await Parallel.ForEachAsync(files, async (f, ct) =>
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(f.Path))!);
                File.WriteAllBytes(f.Path, await http.GetByteArrayAsync(f.Url, ct));
            }
            catch when (IgnoreInvalidFiles) {}
            fileProgress?.Report(new DownloadFileChangedEventArgs(f.Type, this, f.Name, files.Length, Interlocked.Increment(ref done)));
        });
    }
}
