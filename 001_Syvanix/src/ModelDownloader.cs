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
        await using (var file = File.Create(partialPath))
            await response.Content.CopyToAsync(file);
        File.Move(partialPath, localPath, overwrite: true);
        Log.Information("ModelDownloader: Model {ModelName} downloaded ({Bytes} bytes)", modelName, new FileInfo(localPath).Length);
        return localPath;
    }
}
