using System;
using System.Text.Json;

namespace VelteVan.Core;

/// <summary>
/// A line "::door {json}" of the door: progress, activity, facts or finish. Never shown in the log.
/// </summary>
public sealed class DoorEvent
{
    public const string Mark = "::door ";

    public string Event { get; set; } = "";
    public int Done { get; set; }
    public int Total { get; set; }
    public string Text { get; set; } = "";
    public string Status { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Report { get; set; } = "";
    public string Table { get; set; } = "";

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Null for a plain line, and for a marked line whose JSON does not read.</summary>
    public static DoorEvent? Parse(string line)
    {
        if (!line.StartsWith(Mark, System.StringComparison.Ordinal)) return null;
        try
        {
            var item = JsonSerializer.Deserialize<DoorEvent>(line.AsSpan(Mark.Length).Trim(), Json);
            return item is { Event.Length: > 0 } ? item : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
