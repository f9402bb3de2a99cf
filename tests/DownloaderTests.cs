/*
 * These tests exercise CustomRobustDownloader in two cases. The first serves every file from an
 * in-process Kestrel server over HTTPS, using a self-signed loopback certificate trusted in the
 * current user's Root store only for the test. It then checks that each file holds its own name,
 * including r2, whose URL uses the http scheme against that HTTPS port. The second points at a
 * port with nothing listening, then checks that an existing file stays unchanged and that only the
 * refused URL is written to download_log.txt. Both require the Resource progress to reach its full
 * count.
 */
using Xunit;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CmlLib.Core.Downloader;
using MCLauncher;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;

public class DownloaderTests
{
    /// <summary>
    /// Report locks the list so that reports from several threads at once cannot corrupt it.
    /// </summary>
    class Reports : IProgress<DownloadFileChangedEventArgs>
    {
        public List<DownloadFileChangedEventArgs> All = new();
        public void Report(DownloadFileChangedEventArgs e) { lock (All) All.Add(e); }
        /// <summary>
        /// For two resources, this needs a Resource report showing 2 progressed of 2 total.
        /// </summary>
        public bool Reached(MFile kind, int total) => All.Any(e => e.FileKind == kind && e.TotalFileCount == total && e.ProgressedFileCount == total);
    }

    /// <summary>
    /// Each call gives a fresh temp directory, so the tests never see each other's files.
    /// </summary>
    static string Dir() => Directory.CreateTempSubdirectory().FullName;

    static DownloadFile Resource(string dir, string name, string url) => new(Path.Combine(dir, name), url) { Type = MFile.Resource, Name = name };

    [Fact]
    public async Task DownloadsFilesAndResourcesOverHttps()
    {
        using var key = RSA.Create(2048);
        var req = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        req.CertificateExtensions.Add(san.Build());
        using var cert = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // Adding the certificate to the Root store makes HttpClient accept it, and the finally
        // block removes it again.
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(cert);
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS pick a free port, and app.Urls reports the real address after
        // StartAsync.
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(cert)));
        await using var app = builder.Build();
        // Each path returns its own name as the body, so a file's content shows which URL served
        // it.
        app.MapGet("/{name}", (string name) => name);
        try
        {
            await app.StartAsync();
            string url = app.Urls.First(), dir = Dir();
            var reports = new Reports();
            await new CustomRobustDownloader().DownloadFiles([
                new(Path.Combine(dir, "client"), url + "/client") { Type = MFile.Minecraft, Name = "client" },
                Resource(dir, "r1", url + "/r1"),
                Resource(dir, "r2", url.Replace("https://", "http://") + "/r2")], reports, null);
            foreach (var name in new[] { "client", "r1", "r2" }) Assert.Equal(name, File.ReadAllText(Path.Combine(dir, name)));
            // Only the two Resource entries count toward this total, because the client file has
            // the Minecraft kind.
            Assert.True(reports.Reached(MFile.Resource, 2));
        }
        finally { store.Remove(cert); }
    }

    [Fact]
    public async Task KeepsExistingResourceAndLogsAndCountsFailedOne()
    {
        // Binding and then stopping a listener gives a port that is known to be free, so
        // connections to it are refused.
        var closed = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        string url = $"http://127.0.0.1:{((IPEndPoint)closed.LocalEndpoint).Port}", dir = Dir();
        closed.Stop();
        File.WriteAllText(Path.Combine(dir, "kept"), "old");
        // The log sits in the working directory, and deleting it first means only this run's
        // entries are checked.
        File.Delete("download_log.txt");
        var reports = new Reports();
        await new CustomRobustDownloader().DownloadFiles([Resource(dir, "kept", url + "/kept"), Resource(dir, "refused", url + "/refused")], reports, null);
        Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "kept")));
        string log = File.ReadAllText("download_log.txt");
        Assert.Contains("/refused", log);
        Assert.DoesNotContain("/kept", log);
        // The total of 2 includes the refused file, so a failure still advances the progress
        // count.
        Assert.True(reports.Reached(MFile.Resource, 2));
    }
}
