/*
 * Keeps one list of paths per kind string, newest first, in the Kinds dictionary. Load reads that
 * dictionary from JSON once. Every change after that writes the whole dictionary back through
 * Save. Path matching ignores case on Windows only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace VelteVan.Core;

/// <summary>
/// Earlier source and target paths, newest first, the pinned ones before the rest; kept in a JSON
/// file so that they outlive the window.
/// </summary>
public sealed class PathHistory
{
    /// <summary>
    /// Only unpinned entries count toward the limit, so a list holds at most 12 unpinned entries
    /// plus any number of pinned ones.
    /// </summary>
    public const int Most = 12;

    public sealed class Entry
    {
        public string Path { get; set; } = "";
        public bool Pinned { get; set; }
    }

    private readonly string _file;
    public Dictionary<string, List<Entry>> Kinds { get; set; } = new();

    private PathHistory(string file) => _file = file;

    /// <summary>
    /// A release build, which has a VERSION file, keeps the history under config; other builds keep
    /// it under runtime.
    /// </summary>
    public static string FilePath => System.IO.Path.Combine(Paths.Released ? Paths.Config : Paths.Runtime, "path_history.json");

    public static PathHistory Load(string file)
    {
        var history = new PathHistory(file);
        try
        {
            // A missing file leaves the history empty, and a JSON null also gives an empty
            // dictionary.
            if (File.Exists(file))
                history.Kinds = JsonSerializer.Deserialize<Dictionary<string, List<Entry>>>(File.ReadAllText(file)) ?? new();
        }
        catch
        {
            // Битая история не мешает запуску.
        }
        return history;
    }

    private List<Entry> Of(string kind)
    {
        // An unknown kind gets an empty list stored under it. Reads such as List therefore also
        // add the key, and it is saved on the next write.
        if (!Kinds.TryGetValue(kind, out var list)) Kinds[kind] = list = new();
        return list;
    }

    private static bool Same(string a, string b) => string.Equals(a, b,
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// OrderByDescending is a stable sort. Pinned entries come first, and each group keeps its
    /// newest-first order.
    /// </summary>
    public IReadOnlyList<Entry> List(string kind) => Of(kind).OrderByDescending(entry => entry.Pinned).ToList();

    public bool IsPinned(string kind, string path) => Of(kind).Any(entry => entry.Pinned && Same(entry.Path, path));

    /// <summary>The path goes to the front; beyond Most the oldest unpinned one goes.</summary>
    public void Add(string kind, string path)
    {
        if (path.Length == 0) return;
        var list = Of(kind);
        // A known path is moved to the front with its pin kept. For a new path, old is null and
        // Remove does nothing.
        var old = list.FirstOrDefault(entry => Same(entry.Path, path));
        list.Remove(old!);
        list.Insert(0, old ?? new Entry { Path = path });
        // Trimming removes from the end. With 13 unpinned entries, the oldest unpinned one goes,
        // and pinned entries are never removed.
        while (list.Count(entry => !entry.Pinned) > Most)
            list.Remove(list.Last(entry => !entry.Pinned));
        Save();
    }

    public void TogglePin(string kind, string path)
    {
        if (path.Length == 0) return;
        // An unknown path is added first, so there is an entry to flip. It ends up at the front
        // and pinned.
        if (!Of(kind).Any(entry => Same(entry.Path, path))) Add(kind, path);
        var entry = Of(kind).First(item => Same(item.Path, path));
        entry.Pinned = !entry.Pinned;
        Save();
    }

    public void Remove(string kind, string path)
    {
        Of(kind).RemoveAll(entry => Same(entry.Path, path));
        Save();
    }

    /// <summary>Only the pinned paths stay.</summary>
    public void Reset()
    {
        // Applies to every kind at once.
        foreach (var list in Kinds.Values) list.RemoveAll(entry => !entry.Pinned);
        Save();
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_file)!);
            // Writes UTF-8 without a byte order mark.
            File.WriteAllText(_file, JsonSerializer.Serialize(Kinds, new JsonSerializerOptions { WriteIndented = true }),
                new UTF8Encoding(false));
        }
        catch
        {
            // История — удобство: неудачная запись не мешает работе.
        }
    }
}
