/*
 * Gives each page its own Values, keyed by section id and page id, and links them all to one
 * Window instance. Field ids named as shared are stored in Window, so they are common to every
 * page.
 */
using System.Collections.Generic;

namespace VelteVan.Core;

/// <summary>Набор страниц-выборов одного окна и значений, общих для всех его страниц.</summary>
public sealed class ValueStore
{
    private readonly HashSet<string> _shared;
    private readonly Dictionary<string, Values> _pages = new();

    public Values Window { get; } = new();

    public ValueStore(IEnumerable<string> shared = null)
    {
        _shared = [..shared ?? []];
    }

    /// <summary>
    /// A page without a section still gets a key of the form "/id".
    /// </summary>
    public static string KeyOf(Page page)
        => page.Section?.Id + "/" + page.Id;

    public Values Of(Page page)
    {
        if (page is null) return Window;
        if (!_pages.TryGetValue(KeyOf(page), out var values))
            _pages[KeyOf(page)] = values = new Values(Window, _shared);
        return values;
    }

    /// <summary>
    /// Registers the fields of every operation on the page, so that defaults and Find work before
    /// any value is set.
    /// </summary>
    public Values Open(Page page)
    {
        var values = Of(page);
        foreach (var node in page.Operations)
            values.Learn(node.Fields);
        return values;
    }
}
