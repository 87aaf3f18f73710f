/*
 * Runs the registry through a single ToolHost that the class fixture shares between both tests, so
 * files the first test writes under the workspace Tools folder remain for the second. The first
 * test uses read_file and write_file to create a new tool and a workspace copy of the template,
 * then reloads and checks that both are used while the shipped tools remain. The second test
 * listens to the static activity event during one good call and one unknown call.
 */
namespace Syvanix.Tests;

/// <summary>The registry as the program runs it: the create-a-tool workflow, compilation errors, unknown tools, activity events.</summary>
public class ToolRegistryTests(ToolHost host) : IClassFixture<ToolHost>
{
    [Fact]
    public async Task ToolWrittenFromTheTemplateIsReloadedAndRunWorkspaceToolsOverriding()
    {
        var template = await host.RunAsync("read_file", ("file_path", "Tools/EmptyTool.cs"));
        await host.RunAsync("write_file", ("file_path", "Tools/EchoTextTool.cs"),
            ("content", template.Replace("class EmptyTool", "class EchoTextTool").Replace("\"empty_tool\"", "\"echo_text\"")));
        await host.RunAsync("write_file", ("file_path", "Tools/EmptyTool.cs"),
            ("content", template.Replace("Template for new tools:", "Workspace copy:")));

        // After the reload, the workspace EmptyTool replaces the shipped tool of the same name.
        host.Registry.ReloadTools();

        Assert.Equal("hello", await host.RunAsync("echo_text", ("input", "hello")));
        Assert.StartsWith("Workspace copy:", host.Registry.Tools.Single(tool => tool.Name == "empty_tool").Description);
        Assert.Contains(host.Registry.Tools, tool => tool.Name == "read_file");
    }

    [Fact]
    public async Task CallIsAnnouncedThenCompletedAndUnknownToolFails()
    {
        var events = new List<ToolActivityEvent>();
        ToolActivityNotifier.Activity += events.Add;
        try
        {
            var result = await host.RunAsync("empty_tool", ("input", "ping"));
            var unknown = await host.RunAsync("no_such_tool");

            // The unknown tool returns a plain message rather than throwing, and it raises only
            // Failed, with no Invoked before it.
            Assert.Equal("Tool 'no_such_tool' not found in registry", unknown);
            Assert.Equal(
                [(ToolActivityType.Invoked, "empty_tool", null), (ToolActivityType.Completed, "empty_tool", "ping"), (ToolActivityType.Failed, "no_such_tool", null)],
                events.Select(activity => (activity.Type, activity.ToolName, activity.Result)));
        }
        finally
        {
            // The event is static, so the handler is removed even when an assertion fails.
            ToolActivityNotifier.Activity -= events.Add;
        }
    }
}
