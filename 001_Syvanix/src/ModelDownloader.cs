using Serilog;

namespace Syvanix;

/// <summary>
/// Finds a local model file, downloading it into the models directory (.syvanix/Models) when it is missing
/// and a download URL is given.
/// </summary>
public class ModelDownloader(string modelsDirectory)
{
    /// <summary>Lets the UI process its pending messages during long work on its thread; set by the UI.</summary>
    public static Action? PumpUIMessages { get; set; }

    /// <summary>Shows a download's progress (bytes received, and the total when the server gives it); set by the UI.</summary>
    public static Action<string>? StatusCallback { get; set; }

    /// <summary>
    /// The model file's path: <paramref name="modelPath"/> when that file exists, else the file of its name in the
    /// models directory, downloaded from <paramref name="downloadUrl"/> first when missing. With no URL, a missing
    /// model's <paramref name="modelPath"/> comes back as given (it may name a model in a catalog).
    /// </summary>
    public async Task<string> GetModelPathAsync(string modelPath, string? downloadUrl, string? modelName)
    {
        if (File.Exists(modelPath))
            return modelPath;

        var localPath = Path.Combine(modelsDirectory, Path.GetFileName(modelPath));
        if (File.Exists(localPath))
        {
            Log.Information("ModelDownloader: Model {ModelName} found at {Path}", modelName, localPath);
            return localPath;
        }
        if (string.IsNullOrWhiteSpace(downloadUrl))
        {
            Log.Warning("ModelDownloader: Model {ModelName} not found at {Path} and no download URL is given", modelName, modelPath);
            return modelPath;
        }

        Log.Information("ModelDownloader: Downloading model {ModelName} from {Url} to {Path}", modelName, downloadUrl, localPath);
        Directory.CreateDirectory(modelsDirectory);
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        using var response = await http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // Written under another name first, so that a broken download is never taken for the model.
        var partialPath = localPath + ".part";
        var total = response.Content.Headers.ContentLength;
        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var file = File.Create(partialPath))
        {
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read));
                // Reported once a megabyte and at the end, so the UI is not flooded.
                var reportNow = (received + read) / 1_048_576 != received / 1_048_576 || received + read == total;
                received += read;
                if (reportNow)
                    StatusCallback?.Invoke(total is > 0
                        ? $"Downloading {modelName}: {received:N0} of {total:N0} bytes"
                        : $"Downloading {modelName}: {received:N0} bytes");
            }
        }
        File.Move(partialPath, localPath, overwrite: true);
        Log.Information("ModelDownloader: Model {ModelName} downloaded ({Bytes} bytes)", modelName, new FileInfo(localPath).Length);
        return localPath;
    }
}
