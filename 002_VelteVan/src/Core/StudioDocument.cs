/*
 * Holds the program's description read from json: its version, project paths, abilities and a
 * layout of sections, pages and operation nodes. Parse deserializes the whole tree with snake-case
 * names, then walks the sections to give each page its section and each page operation its page,
 * links the json does not carry. Operations flattens the nodes into one sequence, and a page's
 * Cards groups its operations under the hosts they sit beside. Display texts come from Words.Pick
 * over each Ru field and its plain twin.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelteVan.Core;

// The program is described here. The door prints one of these as json and
// what is on the screen is built from that: the pages, what a row contains,
// which boxes sit beside which.
public sealed class Described
{
    public string Version { get; set; } = "";
    public ProjectPaths Paths { get; set; } = new();
    public Layout Layout { get; set; } = new();
    public List<Ability> Abilities { get; set; } = new();

    // Snake case, because that is what the program writes.
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>
    /// A json text that is the literal null deserializes to null and is turned into a JsonException
    /// here; malformed json throws from the deserializer itself.
    /// </summary>
    public static Described Parse(string json)
    {
        var described = JsonSerializer.Deserialize<Described>(json, Json)
            ?? throw new JsonException("the door gave no description");
        // The back-references are set only here and are ignored by the serializer, so a Described
        // built any other way has null Section and Page links.
        foreach (var section in described.Layout.Sections)
            foreach (var page in section.Pages)
            {
                page.Section = section;
                // Nodes in Layout.Service and Layout.Folders are not reached by this loop and keep
                // a null Page.
                foreach (var node in page.Operations) node.Page = page;
            }
        return described;
    }

    /// <summary>
    /// Page operations come first, in section and page order, then service nodes, then folders; the
    /// sequence is lazy and reads the lists as they stand when enumerated, with no duplicates
    /// removed.
    /// </summary>
    public IEnumerable<Node> Operations() => Layout.Sections
        .SelectMany(section => section.Pages)
        .SelectMany(page => page.Operations)
        .Concat(Layout.Service)
        .Concat(Layout.Folders);
}

public sealed class Ability
{
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
    public string Tip { get; set; } = "";
    public string TipRu { get; set; } = "";
    public bool Ok { get; set; }
    /// <summary>
    /// Derived only, so it is neither written to nor read from json.
    /// </summary>
    [JsonIgnore] public string Says => Words.Pick(TipRu, Tip);
}

public sealed class ProjectPaths
{
    public string Root { get; set; } = "";
    public string Input { get; set; } = "";
    public string Output { get; set; } = "";
    public string Logs { get; set; } = "";
    public string Report { get; set; } = "";
    public string Config { get; set; } = "";
}

public sealed class Layout
{
    public List<Section> Sections { get; set; } = new();
    public List<Node> Service { get; set; } = new();
    public List<Node> Folders { get; set; } = new();
    public List<string> Shared { get; set; } = new();
}

public sealed class Section
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string TitleRu { get; set; } = "";
    public string Icon { get; set; } = "";
    public string About { get; set; } = "";
    public string AboutRu { get; set; } = "";
    public List<Page> Pages { get; set; } = new();
    [JsonIgnore] public string Name => Words.Pick(TitleRu, Title);
    [JsonIgnore] public string Line => Words.Pick(AboutRu, About);
}

public sealed class Page
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string TitleRu { get; set; } = "";
    public string Icon { get; set; } = "";
    public string About { get; set; } = "";
    public string AboutRu { get; set; } = "";
    public string Row { get; set; } = "";
    public bool Source { get; set; }
    public bool Preview { get; set; }
    public List<string> Formats { get; set; } = new();
    public List<Node> Operations { get; set; } = new();
    /// <summary>
    /// Filled in by Described.Parse, never from json.
    /// </summary>
    [JsonIgnore] public Section? Section { get; set; }

    [JsonIgnore] public string Name => Words.Pick(TitleRu, Title);
    [JsonIgnore] public string Line => Words.Pick(AboutRu, About);

    // The hosts are the operations that sit beside nothing, and every other
    // operation of the page rides with the host it is beside.
    public List<(Node Host, List<Node> Boxes)> Cards() => Operations
        .Where(node => node.Beside.Length == 0)
        .Select(host => (host, Operations.Where(guest => guest.Beside == host.Id).ToList()))
        .ToList();
}

// What an operation is, where it sits and how it is shown, all plain fields
// of the description.
public sealed class Node
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string TitleRu { get; set; } = "";
    public string Description { get; set; } = "";
    public string DescriptionRu { get; set; } = "";
    public string Tooltip { get; set; } = "";
    public string TooltipRu { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Tone { get; set; } = "";
    public bool Runs { get; set; }
    public string Block { get; set; } = "";
    public string BlockRu { get; set; } = "";
    public List<string> Groups { get; set; } = new();
    /// <summary>
    /// Empty makes this node a host in Cards; otherwise it rides with the operation whose Id
    /// matches this value exactly.
    /// </summary>
    public string Beside { get; set; } = "";
    public bool Direct { get; set; }
    /// <summary>
    /// Raw json values, read by VisibleWhen, ValidatesFields and Primary under the keys
    /// "visible_when", "validate_fields" and "primary".
    /// </summary>
    public Dictionary<string, JsonElement> Parameters { get; set; } = new();
    public List<Field> Fields { get; set; } = new();
    /// <summary>
    /// Stays null for service and folder nodes, which Parse does not link.
    /// </summary>
    [JsonIgnore] public Page? Page { get; set; }

    [JsonIgnore] public string Name => Words.Pick(TitleRu, Title);
    [JsonIgnore] public string About => Words.Pick(DescriptionRu, Description);
    [JsonIgnore] public string Tip => Words.Pick(TooltipRu, Tooltip);
    [JsonIgnore] public string BlockName => Words.Pick(BlockRu, Block);
    /// <summary>
    /// Exact, case-sensitive match, so "Dangerous" does not count.
    /// </summary>
    [JsonIgnore] public bool Dangerous => Kind == "dangerous";

    /// <summary>
    /// Builds a new dictionary on each read; a missing key or a value that is not a json object,
    /// such as an array or a string, gives null.
    /// </summary>
    [JsonIgnore]
    public Dictionary<string, JsonElement>? VisibleWhen =>
        Parameters.TryGetValue("visible_when", out var value) && value.ValueKind == JsonValueKind.Object
            ? value.EnumerateObject().ToDictionary(item => item.Name, item => item.Value)
            : null;

    /// <summary>
    /// Defaults to true: only a json false turns it off, so a missing key, 0 or "no" all leave
    /// validation on.
    /// </summary>
    [JsonIgnore]
    public bool ValidatesFields =>
        !Parameters.TryGetValue("validate_fields", out var value) || value.ValueKind != JsonValueKind.False;

    /// <summary>
    /// Only a json true counts; the string "true" or the number 1 gives false.
    /// </summary>
    [JsonIgnore]
    public bool Primary =>
        Parameters.TryGetValue("primary", out var value) && value.ValueKind == JsonValueKind.True;
}
