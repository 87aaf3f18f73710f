/*
 * Tests ModelDownloader against a one-shot HTTP listener on a free loopback port. The downloader
 * resolves a model by its file name inside its models directory: it downloads into that directory
 * when the file is missing and a URL is given, reuses a file already there, and returns the name
 * unchanged when neither applies.
 */
using System.Net;
using System.Net.Sockets;

namespace Syvanix.Tests;

public class ModelDownloaderTests
{
    [Fact]
    public async Task MissingModelIsDownloadedIntoTheModelsDirectoryFromItsUrl()
    {
        using var dir = new TempDir();
        var port = FreePort();
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        // Serves exactly one request with a 7-byte body and a matching Content-Length so progress
        // can report a total.
        var serving = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            context.Response.ContentLength64 = 7;
            await context.Response.OutputStream.WriteAsync("weights"u8.ToArray());
            context.Response.Close();
        });
        // The models directory does not exist yet, so the downloader has to create it.
        var models = dir.File("Models");

        var reports = new List<string>();
        ModelDownloader.StatusCallback = reports.Add;
        string path;
        try
        {
            // Only the file name tiny.gguf is taken from the given path; the file lands directly
            // in the models directory.
            path = await new ModelDownloader(models).GetModelPathAsync(Path.Combine(".syvanix", "Models", "tiny.gguf"), $"http://127.0.0.1:{port}/tiny.gguf", "tiny");
        }
        finally
        {
            ModelDownloader.StatusCallback = null;
        }

        await serving.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(Path.Combine(models, "tiny.gguf"), path);
        Assert.Equal("weights", File.ReadAllText(path));
        // Only the finished file remains, with no partial or temporary file left beside it.
        Assert.Single(Directory.GetFiles(models));
        // Exactly one status report was made, giving 7 of 7 bytes.
        Assert.Equal("Downloading tiny: 7 of 7 bytes", Assert.Single(reports));
    }

    [Fact]
    public async Task ExistingModelIsFoundWithoutDownloadingAndAMissingOneWithoutUrlIsLeftAsGiven()
    {
        using var dir = new TempDir();
        var models = Directory.CreateDirectory(dir.File("Models")).FullName;
        File.WriteAllText(Path.Combine(models, "here.gguf"), "x");
        var downloader = new ModelDownloader(models);

        // here.gguf is found in the models directory by file name although the given path points
        // elsewhere, so the URL is never fetched.
        Assert.Equal(Path.Combine(models, "here.gguf"), await downloader.GetModelPathAsync("/elsewhere/here.gguf", "http://127.0.0.1:9/unused", "here"));
        Assert.Equal("catalog-model", await downloader.GetModelPathAsync("catalog-model", null, "catalog-model"));
    }

    /// <summary>
    /// Binding to port 0 makes the operating system choose a free port, which is read back and
    /// released; another process could still take it before the caller binds it.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
