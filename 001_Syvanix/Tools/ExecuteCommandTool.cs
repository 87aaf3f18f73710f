using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Serilog;
using Syvanix;
using Syvanix.Core;

namespace Syvanix.Tools;

/// <summary>
/// Runs a shell command (cmd.exe on Windows, bash elsewhere) and reports its exit code and output. When the
/// program has set <see cref="CommandPrompt.Handler"/>, a command waiting for input gets the handler's answer.
/// </summary>
public class ExecuteCommandTool : ISyvanixTool
{
    // Output that stops this long in the middle of a line is taken as a prompt waiting for input
    private static readonly TimeSpan PromptIdleTime = TimeSpan.FromSeconds(1.5);

    // Answers a prompt offers, e.g. "[y/N]" or "(yes/no)"
    private static readonly Regex ChoicesPattern = new(@"[\[(]([^\[\]()/]+(?:/[^\[\]()/]+)+)[\])]");

    private readonly IWorkingDirectoryProvider _workingDirectoryProvider;

    public ExecuteCommandTool(IWorkingDirectoryProvider workingDirectoryProvider)
    {
        _workingDirectoryProvider = workingDirectoryProvider;
    }

    public string Name => "execute_command";

    public string Description => "Runs a shell command (cmd.exe on Windows, bash elsewhere) and returns its exit code and output.";

    public Dictionary<string, object> GetParametersSchema() => new()
    {
        ["type"] = "object",
        ["properties"] = new Dictionary<string, object>
        {
            ["command"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "The command line to run" },
            ["working_directory"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Directory to run in, relative to the working directory (default: the working directory)" }
        },
        ["required"] = new[] { "command" }
    };

    public async Task<string> ExecuteAsync(Dictionary<string, object> parameters)
    {
        var command = (parameters.GetValueOrDefault("command") ?? parameters.GetValueOrDefault("cmd"))?.ToString();
        if (string.IsNullOrWhiteSpace(command))
            return "ERROR: No command given";
        var directory = Path.GetFullPath(Path.Combine(_workingDirectoryProvider.WorkingDirectory, parameters.GetValueOrDefault("working_directory")?.ToString() ?? ""));
        if (!Directory.Exists(directory))
            return $"ERROR: Working directory not found: {directory}";

        var handler = CommandPrompt.Handler;
        var startInfo = new ProcessStartInfo(OperatingSystem.IsWindows() ? "cmd.exe" : "/bin/bash")
        {
            WorkingDirectory = directory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = handler != null,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        if (OperatingSystem.IsWindows())
            startInfo.Arguments = "/c " + command;
        else
        {
            startInfo.ArgumentList.Add("-c");
            startInfo.ArgumentList.Add(command);
        }
        Log.Information("execute_command: {Command} in {Directory}", command, directory);

        using var process = Process.Start(startInfo);
        var output = new StringBuilder();
        var sinceOutput = Stopwatch.StartNew();
        async Task ReadAsync(StreamReader reader)
        {
            var buffer = new char[4096];
            int count;
            while ((count = await reader.ReadAsync(buffer, 0, buffer.Length)) > 0)
                lock (output)
                {
                    output.Append(buffer, 0, count);
                    sinceOutput.Restart();
                }
        }
        var reading = Task.WhenAll(ReadAsync(process.StandardOutput), ReadAsync(process.StandardError));
        var exited = process.WaitForExitAsync();

        // While the command runs, output that stalls mid-line is a prompt: the handler answers it once. Output that
        // stalls after a whole line (or none) is no prompt: the input is closed, as a command without a handler gets none.
        var answeredLength = -1;
        while (handler != null && await Task.WhenAny(exited, Task.Delay(250)) != exited)
        {
            string text;
            lock (output)
            {
                if (sinceOutput.Elapsed < PromptIdleTime || output.Length == answeredLength)
                    continue;
                text = output.ToString();
                answeredLength = text.Length;
            }
            if (text.Length == 0 || text[^1] == '\n')
            {
                process.StandardInput.Close();
                handler = null;
                continue;
            }
            var promptText = text[(text.LastIndexOf('\n') + 1)..].Trim();
            var choices = ChoicesPattern.Matches(promptText).LastOrDefault()?.Groups[1].Value.Split('/').Select(choice => choice.Trim()).ToArray() ?? [];
            Log.Information("execute_command: {Command} waits for input at {Prompt}", command, promptText);
            var answer = handler(command, promptText, text, choices);
            if (answer == null)
            {
                process.StandardInput.Close();
                handler = null;
            }
            else
                await process.StandardInput.WriteLineAsync(answer);
        }
        await exited;
        await reading;

        return $"EXIT CODE: {process.ExitCode}\nSTATUS: {(process.ExitCode == 0 ? "SUCCESS" : "FAILED")}\nOUTPUT:\n{output}";
    }
}
