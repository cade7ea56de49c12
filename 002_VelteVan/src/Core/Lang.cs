using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;

namespace VelteVan.Core;

// One language for the whole window. The Russian text is translated where it
// is shown: exact strings and shapes with the numbers left standing, from one
// json both languages read.

public static class Lang
{
    /// <summary>
    /// Starts as "ru", in which T returns its input unchanged, so nothing is translated until Set
    /// picks "en" or "de".
    /// </summary>
    public static string Code { get; private set; } = "ru";
    public static event Action? Changed;
    public static void Set(string code)
    {
        // Any code other than "en" or "de" falls back to "ru", so Code only ever holds one of the
        // three.
        Code = code == "en" || code == "de" ? code : "ru";
        Changed?.Invoke();
    }

    private static readonly Dictionary<string, (string En, string De)> Exact = new();
    private static readonly List<Template> Templates = new();
    private static bool _loaded;
    private static readonly string? Misses = Environment.GetEnvironmentVariable("BRITEREL_I18N_MISSES");

    private sealed record Template(Regex Pattern, string En, string De);

    private static void Load()
    {
        // The flag is set before the read, so a missing or broken file is tried once and leaves
        // both tables empty for the rest of the run.
        if (_loaded) return;
        _loaded = true;
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "config", "i18n.json");
            if (!File.Exists(path)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            foreach (var pair in doc.RootElement.EnumerateObject())
            {
                // The key is the Russian text. A missing or null "en" keeps that Russian key, and
                // a missing "de" takes the English value rather than the Russian.
                var ru = pair.Value.TryGetProperty("en", out var en) ? en.GetString() ?? pair.Name : pair.Name;
                var eng = pair.Value.TryGetProperty("de", out var de) ? de.GetString() ?? ru : ru;
                if (Regex.IsMatch(pair.Name, @"\{\d+\}"))
                {
                    // "Готово {0} из {1}" splits into three escaped pieces, giving ^Готово (.+) из
                    // (.+?)$. The first gap is greedy and the later ones lazy.
                    var parts = Regex.Split(pair.Name, @"\{\d+\}").Select(Regex.Escape).ToArray();
                    var pattern = "^" + parts[0];
                    for (var i = 1; i < parts.Length; i++) pattern += (i == 1 ? "(.+)" : "(.+?)") + parts[i];
                    pattern += "$";
                    Templates.Add(new Template(new Regex(pattern, RegexOptions.Singleline), ru, eng));
                }
                else Exact[pair.Name] = (ru, eng);
            }
            // Longer patterns are tried first.
            Templates.Sort((a, b) => b.Pattern.ToString().Length.CompareTo(a.Pattern.ToString().Length));
        }
        catch { }
    }

    // Every string the shell prints, from here. What the dictionary does not
    // know stays Russian, and when a misses file is set, it is written there.
    public static string T(string? text)
    {
        return T(text, 0);
    }

    private static string T(string? text, int depth)
    {
        // Russian is the source language, so it never needs the table or a load.
        if (string.IsNullOrEmpty(text) || Code == "ru") return text ?? "";
        Load();
        if (Exact.TryGetValue(text, out var pair))
            return Code switch { "de" => pair.De, _ => pair.En };
        // The depth limit stops captured pieces and split lines from recursing without end, since
        // each piece goes back through the templates.
        if (depth < 4)
        {
            foreach (var item in Templates)
            {
                var m = item.Pattern.Match(text);
                if (!m.Success) continue;
                // Each captured piece is translated on its own.
                var args = m.Groups.Cast<Group>().Skip(1).Select(g => (object)T(g.Value, depth + 1)).ToArray();
                // Placeholders are filled by capture order. If a translation names an index beyond
                // the captures, the Russian text is returned as it stands.
                try { return string.Format(Code == "de" ? item.De : item.En, args); }
                catch { return text; }
            }
            // Text of several lines is taken apart and each line translated alone.
            if (text.Contains('\n'))
                return string.Join("\n", text.Split('\n').Select(line => T(line, depth + 1)));
        }
        // Only top-level misses with Cyrillic in them are logged, so pieces of a larger string and
        // text that is already Latin are never written.
        if (depth == 0 && Misses is not null && text.Any(IsCyrillic))
            try { File.AppendAllText(Misses, text.Replace("\n", "⏎") + Environment.NewLine); }
            catch { }
        return text;
    }

    // Text with the numbers left in: {0} reads differently in every language,
    // but every word around it is the table's.
    public static string F(string format, params object?[] args)
        => string.Format(T(format), args);

    // What a property showed last is remembered with its source, so a switch of
    // language translates from the original text, and a property is only taken
    // on when its text holds Cyrillic.
    private static readonly ConditionalWeakTable<AvaloniaObject, Dictionary<string, (string Source, string Shown)>> Seen = new();

    private static string? Translate(AvaloniaObject owner, string property, string current)
    {
        var cache = Seen.GetOrCreateValue(owner);
        // When the control still shows what was put there last, the stored source is translated
        // again. When the text has since been set from outside, that new text becomes the source.
        var source = cache.TryGetValue(property, out var old) && old.Shown == current ? old.Source : current;
        // A property seen once stays tracked, so text switched back to Russian is still handled
        // after it has shown English.
        if (!cache.ContainsKey(property) && !source.Any(IsCyrillic)) return null;
        var shown = T(source);
        cache[property] = (source, shown);
        return shown;
    }

    /// <summary>
    /// А..я covers the basic Russian letters. Ё and ё lie outside that range and need their own
    /// checks.
    /// </summary>
    private static bool IsCyrillic(char ch) => ch is >= 'А' and <= 'я' || ch == 'Ё' || ch == 'ё';

    // One pass over the whole tree.
    public static void Walk(ILogical root)
    {
        foreach (var node in root.GetSelfAndLogicalDescendants())
        {
            // Only Controls carry the properties handled below.
            if (node is not Control c) continue;
            // ComboBox items and everything inside them are skipped.
            if (c.FindLogicalAncestorOfType<ComboBoxItem>(false) is not null || c is ComboBoxItem) continue;
            switch (c)
            {
                // A property is written only when its text changes, so a pass with nothing new
                // sets nothing.
                case TextBlock tb when tb.Text is { } text && Translate(tb, nameof(TextBlock.Text), text) is { } ntext && ntext != text:
                    tb.Text = ntext;
                    break;
                case MenuItem { Header: string h } mi when Translate(mi, nameof(MenuItem.Header), h) is { } nh && nh != h:
                    mi.Header = nh;
                    break;
                case ContentControl { Content: string content } cc
                    when Translate(cc, nameof(ContentControl.Content), content) is { } ncontent && ncontent != content:
                    cc.Content = ncontent;
                    break;
            }
            // Placeholders and tooltips live outside the switch, because a control can carry them
            // as well as its main text.
            if (c is TextBox { PlaceholderText: { } pt } box
                && Translate(box, "Placeholder", pt) is { } npt)
                box.PlaceholderText = npt;
            if (c is ComboBox { PlaceholderText: { } ppt } combo
                && Translate(combo, "Placeholder", ppt) is { } nppt)
                combo.PlaceholderText = nppt;
            if (ToolTip.GetTip(c) is string tip && Translate(c, "Tip", tip) is { } ntip)
                ToolTip.SetTip(c, ntip);
        }
    }
}
