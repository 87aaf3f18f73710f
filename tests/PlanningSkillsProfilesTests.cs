/*
 * Tests PlanningWorkflowManager, SkillLoader and TaskProfileManager against files under a per-test
 * temporary directory. Planning state and the chosen profile are persisted as JSON and checked by
 * constructing a new manager on the same state path.
 */
using Syvanix;

namespace Syvanix.Tests;

public class PlanningSkillsProfilesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("syvanix-step4-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// A do-nothing tool that only supplies a name, enough for profile filtering to decide on.
    /// </summary>
    private sealed class NamedTool(string name) : ISyvanixTool
    {
        public string Name => name;
        public string Description => "";
        public Dictionary<string, object> GetParametersSchema() => [];
        public Task<string> ExecuteAsync(Dictionary<string, object?> parameters) => Task.FromResult("");
    }

    [Fact]
    public async Task PlanIsRecordedApprovedAndReloaded()
    {
        var statePath = Path.Combine(_dir, ".syvanix", "PlanningWorkflowState.json");
        var manager = new PlanningWorkflowManager(statePath);
        PlanningWorkflowState? requested = null;
        // The event hands over the state, including the recorded plan path.
        manager.PlanApprovalRequested += (_, state) => requested = state;

        await manager.RecordPlanAsync("docs/ARCHITECTURE.md");
        Assert.True(manager.IsPlanReadyForApproval);
        Assert.Equal("docs/ARCHITECTURE.md", requested?.PlanFilePath);

        await manager.ApprovePlanAsync();
        var reloaded = new PlanningWorkflowManager(statePath);
        // Approval persists: a reloaded manager has the plan approved with no target mode, and an
        // approved plan no longer awaits approval.
        Assert.True(reloaded.CurrentState is { HasPlan: true, IsApproved: true, PlanFilePath: "docs/ARCHITECTURE.md", TargetMode: null });
        Assert.False(reloaded.IsPlanReadyForApproval);

        // Recording a new plan after approval makes a plan ready for approval again.
        await reloaded.RecordPlanAsync("docs/V2.md");
        Assert.True(reloaded.IsPlanReadyForApproval);
    }

    [Fact]
    public void SkillFileIsLoadedAndFoundByName()
    {
        var skillsDirectory = Path.Combine(_dir, "skills");
        Directory.CreateDirectory(skillsDirectory);
        File.WriteAllText(Path.Combine(skillsDirectory, "Review-Code.md"), "Review the code for bugs.\n");
        var loader = new SkillLoader(skillsDirectory);
        loader.LoadSkills();

        // The skill is named after its file without extension and looked up ignoring case; its
        // instructions lose the trailing newline.
        var skill = loader.GetSkill("review-code");
        Assert.Equal("Review the code for bugs.", skill?.Instructions);
        // FormatForPrompt adds the given arguments on an Arguments: line.
        Assert.Contains("Arguments: src/Main.cs", skill!.FormatForPrompt("src/Main.cs"));
        Assert.Null(loader.GetSkill("missing"));
        // A skills directory that does not exist yields an empty list rather than an exception.
        Assert.Empty(new SkillLoader(Path.Combine(_dir, "none")).Skills);
    }

    [Fact]
    public void ShippedBaseProfileAllowsEveryToolIncludingNewOnes()
    {
        var statePath = Path.Combine(_dir, ".syvanix", "TaskProfileState.json");
        // With no requested profile and base as default, the profile shipped in the output's
        // TaskProfiles folder lets reverse_string through as well as read_file.
        var manager = new TaskProfileManager(Path.Combine(AppContext.BaseDirectory, "TaskProfiles"), statePath, null, "base");

        var tools = manager.FilterTools([new NamedTool("read_file"), new NamedTool("reverse_string")]);
        Assert.Equal(["read_file", "reverse_string"], tools.Select(t => t.Name));
        Assert.Equal("base", manager.CurrentProfileName);
    }

    [Fact]
    public void ChosenProfilePersistsAndUnknownFallsBackToDefault()
    {
        var profiles = Path.Combine(_dir, "TaskProfiles");
        Directory.CreateDirectory(profiles);
        // A profile is a text file named after the profile, listing allowed tool names one per
        // line.
        File.WriteAllText(Path.Combine(profiles, "base.txt"), "read_file\nwrite_file\n");
        File.WriteAllText(Path.Combine(profiles, "readonly.txt"), "read_file\n");
        var statePath = Path.Combine(_dir, ".syvanix", "TaskProfileState.json");

        // Requesting a profile saves it as the choice, so the next manager given null restores it.
        new TaskProfileManager(profiles, statePath, "readonly", "base");
        var remembered = new TaskProfileManager(profiles, statePath, null, "base");
        Assert.Equal("readonly", remembered.CurrentProfileName);
        Assert.Single(remembered.FilterTools([new NamedTool("read_file"), new NamedTool("write_file")]));

        // An unknown requested profile falls back to the default base.
        Assert.Equal("base", new TaskProfileManager(profiles, statePath, "nope", "base").CurrentProfileName);
    }
}
