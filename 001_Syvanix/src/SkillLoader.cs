using Serilog;

namespace Syvanix;

/// <summary>
/// A user-defined skill, invoked by typing /name args.
/// </summary>
public class Skill
{
    /// <summary>The name typed after the slash (the file name, lower case).</summary>
    public string Name { get; init; } = "";

    /// <summary>The instructions (the file's text).</summary>
    public string Instructions { get; init; } = "";

    /// <summary>Returns the skill's instructions with the given arguments, ready for the prompt.</summary>
    public string FormatForPrompt(string args) => string.IsNullOrWhiteSpace(args)
        ? $"[SKILL INVOKED: {Name}]\n\n{Instructions}"
        : $"[SKILL INVOKED: {Name}]\nArguments: {args}\n\n{Instructions}";
}

/// <summary>
/// Loads the skills in .syvanix/skills: one markdown file a skill, named by its file name.
/// </summary>
public class SkillLoader
{
    private readonly string _skillsDirectory;
    private readonly Dictionary<string, Skill> _skills = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The loaded skills.</summary>
    public IReadOnlyCollection<Skill> Skills => _skills.Values;

    public SkillLoader(string skillsDirectory)
    {
        _skillsDirectory = skillsDirectory;
    }

    /// <summary>
    /// (Re)loads every *.md file in the skills folder.
    /// </summary>
    public void LoadSkills()
    {
        _skills.Clear();
        if (!Directory.Exists(_skillsDirectory))
        {
            Log.Information("Skills directory {Directory} not found, no skills loaded", _skillsDirectory);
            return;
        }

        foreach (var file in Directory.GetFiles(_skillsDirectory, "*.md"))
        {
            var name = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
            _skills[name] = new Skill { Name = name, Instructions = File.ReadAllText(file).Trim() };
            Log.Information("Loaded skill /{SkillName} from {File}", name, file);
        }
    }

    /// <summary>Returns the skill with that name, or null.</summary>
    public Skill? GetSkill(string name) => _skills.GetValueOrDefault(name);
}
