using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelteVan.Core;

/// <summary>Russian or English text of the door, by the window's language.</summary>
public static class Words
{
    public static string Pick(string ru, string en)
        => Lang.Code == "ru"
            ? (string.IsNullOrEmpty(ru) ? en : ru)
            : (string.IsNullOrEmpty(en) ? ru : en);
}

// One input of an operation, as the door describes it.
public sealed class Field
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public string TitleRu { get; set; } = "";
    public string Tooltip { get; set; } = "";
    public string TooltipRu { get; set; } = "";
    public JsonElement Default { get; set; }
    public List<FieldOption> Options { get; set; } = new();
    public double? Min { get; set; }
    public double? Max { get; set; }
    public double? Step { get; set; }
    public int MinSelected { get; set; }

    [JsonIgnore] public string Name => Words.Pick(TitleRu, Title);
    [JsonIgnore] public string Tip => Words.Pick(TooltipRu, Tooltip);

    /// <summary>The default the values start from: Undefined when the door gave none.</summary>
    [JsonIgnore] public JsonElement DefaultInUse => Default;
}

public sealed class FieldOption
{
    private JsonElement _value;

    public string Key { get; set; } = "";
    public string Title { get; set; } = "";
    public string TitleRu { get; set; } = "";

    /// <summary>What the door gets for this choice; the key when the door gave no value.</summary>
    public JsonElement Value
    {
        get => _value.ValueKind == JsonValueKind.Undefined ? JsonSerializer.SerializeToElement(Key) : _value;
        set => _value = value;
    }

    [JsonIgnore] public string Name => Words.Pick(TitleRu, Title);
}
