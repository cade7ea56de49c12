using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace VelteVan.Core;

/// <summary>
/// The colour of a piece of the log, as a tone: it resolves to the log brush of the theme in use,
/// so a theme change recolours what is already shown.
/// </summary>
public readonly record struct Hue(LogTone Tone)
{
    public string Key => LogTones.Key(Tone);
}

/// <summary>
/// Turns the SGR codes of door lines into pieces with a Hue. A colour set on one line holds on
/// the next until it is reset; text with no colour of its own takes the line's tone.
/// </summary>
public sealed class Ansi
{
    private static readonly Regex Code = new(@"\x1b\[([0-9;?]*)([A-Za-z])", RegexOptions.Compiled);
    private LogTone? _colour;

    public static string Strip(string line) => Code.Replace(line, "");

    public void Reset() => _colour = null;

    public List<(string Text, Hue Hue)> Split(string line)
    {
        var pieces = new List<(string, Hue)>();
        var lineTone = LogTones.Of(Strip(line));
        var text = new StringBuilder();
        var at = 0;
        void Flush()
        {
            if (text.Length > 0) pieces.Add((text.ToString(), new Hue(_colour ?? lineTone)));
            text.Clear();
        }
        foreach (Match match in Code.Matches(line))
        {
            text.Append(line, at, match.Index - at);
            at = match.Index + match.Length;
            if (match.Groups[2].Value != "m") continue;
            Flush();
            Apply(match.Groups[1].Value);
        }
        text.Append(line, at, line.Length - at);
        Flush();
        return pieces;
    }

    private void Apply(string codes)
    {
        var parts = codes.Length == 0 ? new[] { "0" } : codes.Split(';');
        for (var i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], out var code)) continue;
            switch (code)
            {
                case 0 or 39: _colour = null; break;
                case 2 or 30 or 90: _colour = LogTone.Muted; break;
                case 31 or 91 or 35 or 95: _colour = LogTone.Bad; break;
                case 32 or 92: _colour = LogTone.Good; break;
                case 33 or 93: _colour = LogTone.Warn; break;
                case 34 or 94 or 36 or 96: _colour = LogTone.Head; break;
                case 37 or 97: _colour = LogTone.Plain; break;
                // 38;5;n and 38;2;r;g;b carry colours the themes do not have: their numbers are passed over.
                case 38 or 48: i += i + 1 < parts.Length && parts[i + 1] == "2" ? 4 : 2; break;
            }
        }
    }
}
