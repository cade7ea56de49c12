/*
 * Keeps field values as strings and stores only the ones that differ from their defaults. A
 * checkbox is stored as "true" or "false", and a list is its items joined with '\n'. A shared id
 * is read and written in the window instance, and the window's change events for that id are
 * passed on to each page. ForDoor turns a node's fields back into typed JSON, and ChangedOf gives
 * a flat map of only the changed fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace VelteVan.Core;

/// <summary>Отличия конкретной страницы-выбора от значений по умолчанию.</summary>
public sealed class Values
{
    private readonly Values _window;
    private readonly HashSet<string> _shared;

    public const char ListSeparator = '\n';

    public event Action<string> Changed;

    public Values()
    {
        _shared = [];
    }

    public Values(Values window, IEnumerable<string> shared)
    {
        _window = window;
        _shared = [..shared];
        // Without this forwarding, a page's listeners would not hear about changes to a shared
        // field that were made through another page.
        window.Changed += id => { if (_shared.Contains(id)) Changed?.Invoke(id); };
    }

    /// <summary>
    /// The window instance has no _window, so it always stores values for itself.
    /// </summary>
    private Values Home(string id) => _window is not null && _shared.Contains(id) ? _window : this;

    private readonly Dictionary<string, string> _held = new();
    private readonly Dictionary<string, Field> _known = new();

    /// <summary>
    /// Выбор держит только то, что пользователь тронул: значение, равное умолчанию, не хранится.
    /// </summary>
    public static bool IsList(Field field) => field.Kind == "checkboxes";

    /// <summary>
    /// TryAdd keeps the first field learned for an id, and later duplicates are ignored.
    /// </summary>
    public void Learn(IEnumerable<Field> fields)
    {
        foreach (var field in fields)
            _known.TryAdd(field.Id, field);
    }

    public bool Knows(string id) => Home(id)._held.ContainsKey(id) || _known.ContainsKey(id);
    public Field Find(string id) => _known.GetValueOrDefault(id);

    public static string TextOf(JsonElement value) => value.ValueKind != JsonValueKind.Array ? FieldKinds.Text(value)
        : string.Join('\n', value.EnumerateArray().Select(item => FieldKinds.Text(item)));
    public static string DefaultOf(Field field)
    {
        var value = field.DefaultInUse;
        // A list default is its array items joined with '\n'; a default that is not an array gives
        // an empty list.
        if (IsList(field))
            return value.ValueKind == JsonValueKind.Array ? string.Join('\n', value.EnumerateArray().Select(item => FieldKinds.Text(item))) : "";
        // Without a default, a checkbox is off, a radio or select takes its first option's key,
        // and anything else is empty.
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return field.Kind switch
            {
                "checkbox" => "false",
                "radio" or "select" when field.Options.Count > 0 => field.Options[0].Key,
                _ => "",
            };
        return FieldKinds.Text(value);
    }
    
    public string Get(Field field)
        => Home(field.Id)._held.TryGetValue(field.Id, out var result) ? result : DefaultOf(field);

    /// <summary>
    /// An id that is neither held nor known reads as "".
    /// </summary>
    public string Get(string id)
        => Home(id)._held.TryGetValue(id, out var held) ? held
            : _known.TryGetValue(id, out var field) ? DefaultOf(field) : "";

    public bool IsOn(Field field) => Get(field) == "true";
    
    public HashSet<string> Picked(Field field)
        => Get(field).Split('\n', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
    
    public bool IsChanged(Field field) => Get(field) != DefaultOf(field);

    public void Set(Field field, string value)
    {
        Learn([field]);
        var home = Home(field.Id);
        // An unchanged value raises no event, and a value equal to the default removes the stored
        // entry instead of storing it.
        if (Get(field) == value) return;
        if (value == DefaultOf(field)) home._held.Remove(field.Id);
        else home._held[field.Id] = value;
        home.Changed?.Invoke(field.Id);
    }

    public void Reset(IEnumerable<Field> fields)
    {
        foreach (var field in fields)
        {
            var home = Home(field.Id);
            // Changed fires only for fields that actually had a stored value.
            if (home._held.Remove(field.Id)) home.Changed?.Invoke(field.Id);
        }
    }
    
    /// <summary>
    /// Returns the first visible list field with too few picks: with MinSelected 2 and only "a"
    /// picked, 1 &lt; 2, so that field is returned. It returns null when the node does not
    /// validate.
    /// </summary>
    public Field TooFew(Node node, Func<Field, bool> inSight) => node.ValidatesFields
        ? node.Fields.FirstOrDefault(field => IsList(field)
            && field.MinSelected > 0
            && inSight(field)
            && Picked(field).Count < field.MinSelected)
        : null;

    public string ForDoor(Node node)
    {
        var document = new JsonObject();
        foreach (var field in node.Fields)
            document[field.Id] = Json(field);

        return document.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        });
    }

    private JsonNode Json(Field field)
    {
        // An untouched field with an explicit default emits that default's raw JSON, so its
        // original JSON type is kept.
        if (!IsChanged(field))
        {
            var value = field.DefaultInUse;
            if (value.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
                return JsonNode.Parse(value.GetRawText());
        }

        var text = Get(field);
        return field.Kind switch
        {
            "checkbox" => JsonValue.Create(text == "true"),
            "number" or "slider" or "quality" => Number(text),
            "checkboxes" => new JsonArray(text.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(item => (JsonNode)JsonValue.Create(item)).ToArray()),
            "select" or "radio" when field.Options.FirstOrDefault(option => option.Key == text) is { } choice
                => JsonNode.Parse(choice.Value.GetRawText()),
            _ => JsonValue.Create(text),
        };
    }

    /// <summary>
    /// "3.0" becomes the integer 3, "2.5" stays a double, and text that does not parse is kept as a
    /// string.
    /// </summary>
    private static JsonNode Number(string text)
    {
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            return JsonValue.Create(text);
        return number == Math.Floor(number) && Math.Abs(number) < 1e15
            ? JsonValue.Create((long)number)
            : JsonValue.Create(number);
    }

    /// <summary>
    /// Карта «ключ → значение» изменённых полей. ‘\n’ списка становится ‘,’.
    /// </summary>
    public Dictionary<string, string> ChangedOf(Node node)
    {
        // A list holding "a\nb" appears here as "a,b".
        var result = new Dictionary<string, string>();
        foreach (var field in node.Fields)
            if (IsChanged(field))
                result[field.Id] = Get(field).Replace('\n', ',');
        return result;
    }
}
