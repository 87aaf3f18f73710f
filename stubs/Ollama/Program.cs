// Stand-in for an Ollama server (none can be had here): serves, on 127.0.0.1 only, the part of Ollama's
// HTTP API that OllamaProvider calls, and answers chats by the reply rules of the LM-Kit stand-in.
// Start: dotnet run --project stubs/Ollama -- --rules FILE [--port 11434] [--missing MODEL[,MODEL…]]
// The rules' models stand for the registry; all are local at start except the --missing ones, which /api/pull fetches.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LMKit.Model;

var builder = WebApplication.CreateBuilder(args);
var rulesPath = builder.Configuration["rules"] ?? throw new ArgumentException("Usage: --rules FILE [--port 11434] [--missing MODEL[,MODEL…]]");
var rules = ReplyRules.Load(rulesPath);
var models = rules.Select(r => r.Model).OfType<string>().Distinct().ToList();
var local = models.Except((builder.Configuration["missing"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)).ToHashSet();
var modifiedAt = File.GetLastWriteTimeUtc(rulesPath);
builder.WebHost.UseUrls($"http://127.0.0.1:{builder.Configuration["port"] ?? "11434"}");
var app = builder.Build();

// A model's only "layer" is the JSON of its rules: tags and pull report its size and digest.
byte[] Layer(string model) => JsonSerializer.SerializeToUtf8Bytes(rules.Where(r => r.Model == model));
string Digest(byte[] layer) => "sha256:" + Convert.ToHexStringLower(SHA256.HashData(layer));
JsonObject Details() => new() { ["parent_model"] = "", ["format"] = "gguf", ["family"] = "", ["parameter_size"] = "", ["quantization_level"] = "" };
async Task<JsonObject> Read(HttpRequest request) => (JsonObject)(await JsonNode.ParseAsync(request.Body))!;
IResult Error(int status, string error) => Results.Json(new JsonObject { ["error"] = error }, statusCode: status);
IResult Lines(IEnumerable<JsonObject> lines) => Results.Stream(async stream =>
{
    foreach (var line in lines)
    {
        await stream.WriteAsync(Encoding.UTF8.GetBytes(line.ToJsonString() + "\n"));
        await stream.FlushAsync();
    }
}, "application/x-ndjson");

app.MapGet("/api/tags", () => new JsonObject
{
    ["models"] = new JsonArray(local.Select(model =>
    {
        var layer = Layer(model);
        return (JsonNode)new JsonObject
        {
            ["name"] = model, ["model"] = model, ["modified_at"] = modifiedAt,
            ["size"] = layer.Length, ["digest"] = Digest(layer), ["details"] = Details()
        };
    }).ToArray())
});

// As Ollama does: a streamed pull always answers 200 and reports a failure as an error line.
app.MapPost("/api/pull", async (HttpRequest request) =>
{
    var model = (string?)(await Read(request))["model"] ?? "";
    var lines = new List<JsonObject>();
    if (!models.Contains(model)) lines.Add(new() { ["error"] = "pull model manifest: file does not exist" });
    else
    {
        var layer = Layer(model);
        var digest = Digest(layer);
        lines.Add(new() { ["status"] = "pulling manifest" });
        for (var quarter = 1; quarter <= 4; quarter++)
            lines.Add(new() { ["status"] = $"pulling {digest[7..19]}", ["digest"] = digest, ["total"] = layer.Length, ["completed"] = layer.Length * quarter / 4 });
        lines.Add(new() { ["status"] = "verifying sha256 digest" });
        lines.Add(new() { ["status"] = "writing manifest" });
        lines.Add(new() { ["status"] = "success" });
        local.Add(model);
    }
    return Lines(lines);
});

app.MapPost("/api/chat", async (HttpRequest request) =>
{
    var body = await Read(request);
    var model = (string?)body["model"] ?? "";
    if (!local.Contains(model)) return Error(404, $"model \"{model}\" not found, try pulling it first");

    var messages = body["messages"]?.AsArray().OfType<JsonObject>().ToList() ?? [];
    var userIndex = messages.FindLastIndex(m => (string?)m["role"] == "user");
    var userMessage = userIndex < 0 ? "" : (string?)messages[userIndex]["content"] ?? "";
    var toolMessage = messages.Skip(userIndex + 1).LastOrDefault(m => (string?)m["role"] == "tool");
    var rule = ReplyRules.Find(rules, userMessage);

    var message = new JsonObject { ["role"] = "assistant", ["content"] = "" };
    if (rule?.Tool is null) message["content"] = rule?.Reply ?? userMessage;
    else if (toolMessage is not null) message["content"] = rule.FormatReply((string?)toolMessage["content"]);
    else message["tool_calls"] = new JsonArray(new JsonObject
    {
        ["function"] = new JsonObject { ["name"] = rule.Tool, ["arguments"] = rule.Arguments?.DeepClone() ?? new JsonObject() }
    });

    return Results.Json(new JsonObject { ["model"] = model, ["created_at"] = DateTime.UtcNow, ["message"] = message, ["done"] = true, ["done_reason"] = "stop" });
});

app.Run();
