using System.Text.Json;

namespace JalteTo.Core.Display;

/// <summary>
/// The saved appearance templates (appearance_templates.json) behind the built-in presets. Built-ins
/// are never written to the file and can't be replaced; a saved template with a built-in's name is
/// shadowed by it.
/// </summary>
public sealed class AppearanceTemplateBook
{
    /// <summary>Bundled presets; index 0 is the default look (the template's own defaults).</summary>
    public static IReadOnlyList<AppearanceTemplate> BuiltIns { get; } =
    [
        new AppearanceTemplate
        {
            Name = "Default",
            Description = "The standard dark board.",
            BuiltIn = true,
        },
    ];

    /// <summary>The user's own templates, in file order.</summary>
    public List<AppearanceTemplate> Templates { get; set; } = [];

    /// <summary>Built-ins first, then the user's templates.</summary>
    public IEnumerable<AppearanceTemplate> All => BuiltIns.Concat(Templates);

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    public static string FilePath(string dataRoot) => Path.Combine(dataRoot, "appearance_templates.json");

    /// <summary>Missing or unreadable file → built-ins only.</summary>
    public static AppearanceTemplateBook Load(string? dataRoot)
    {
        try
        {
            var path = FilePath(dataRoot ?? "");
            if (string.IsNullOrWhiteSpace(dataRoot) || !File.Exists(path)) return new();
            var list = JsonSerializer.Deserialize<List<AppearanceTemplate>>(File.ReadAllText(path), Json) ?? [];
            return new AppearanceTemplateBook { Templates = list.Where(t => !string.IsNullOrWhiteSpace(t?.Name)).ToList() };
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    public void Save(string dataRoot)
    {
        Directory.CreateDirectory(dataRoot);
        File.WriteAllText(FilePath(dataRoot), JsonSerializer.Serialize(Templates, Json));
    }

    /// <summary>By name, trimmed and ignoring case; built-ins win.</summary>
    public AppearanceTemplate? Find(string name) =>
        All.FirstOrDefault(t => string.Equals(t.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Replaces the saved template of the same name, or adds it.</summary>
    public void Upsert(AppearanceTemplate template)
    {
        var i = Templates.FindIndex(t => string.Equals(t.Name, template.Name, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) Templates[i] = template;
        else Templates.Add(template);
    }
}
