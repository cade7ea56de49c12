using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using VelteVan.Core;
using Page = VelteVan.Core.Page;

namespace VelteVan.Views;

/// <summary>
/// One page of the description: a card a host, with its name, about text, block, fields and the
/// boxes beside it. Built once and kept, so what was typed stays.
/// </summary>
public sealed class PageView : ScrollViewer
{
    private readonly Dictionary<string, List<Action>> _shows = new();
    private readonly List<(Node Node, Control View)> _nodes = new();

    public Page Page { get; }
    public Values Values { get; }

    public PageView(Page page, Values values)
    {
        Page = page;
        Values = values;
        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
        var cards = new StackPanel { Spacing = 10, Margin = new Thickness(10) };
        foreach (var (host, boxes) in page.Cards())
        {
            var card = Card(host);
            if (boxes.Count > 0)
            {
                var row = new WrapPanel { Orientation = Orientation.Horizontal };
                foreach (var box in boxes)
                {
                    var boxCard = Card(box);
                    boxCard.Margin = new Thickness(0, 8, 8, 0);
                    row.Children.Add(boxCard);
                }
                ((StackPanel)card.Child!).Children.Add(row);
            }
            cards.Children.Add(card);
        }
        Content = cards;
        // A change shows again on every control of that id (a shared value, a reset) and may hide
        // or show nodes.
        values.Changed += id =>
        {
            if (_shows.TryGetValue(id, out var shows)) shows.ForEach(show => show());
            ShowNodes();
        };
        ShowNodes();
    }

    /// <summary>The fields that the reset button puts back: every field of the page.</summary>
    public IEnumerable<Field> ResetFields => Page.Operations.SelectMany(node => node.Fields);

    /// <summary>A field is in sight while its node is shown.</summary>
    public bool InSight(Field field) => _nodes.Any(item => item.View.IsVisible && item.Node.Fields.Contains(field));

    // visible_when: {field-id: value or [values]}; every id must match.
    public static bool Matches(Node node, Values values)
        => node.VisibleWhen is not { } when || when.All(pair =>
        {
            var held = values.Get(pair.Key);
            return pair.Value.ValueKind == JsonValueKind.Array
                ? pair.Value.EnumerateArray().Any(item => FieldKinds.Text(item) == held)
                : FieldKinds.Text(pair.Value) == held;
        });

    private void ShowNodes()
    {
        foreach (var (node, view) in _nodes) view.IsVisible = Matches(node, Values);
    }

    private Border Card(Node node)
    {
        var body = new StackPanel { Spacing = 7 };
        body.Children.Add(new TextBlock { Text = node.Name, Classes = { "cardtitle" } });
        if (node.About.Length > 0) body.Children.Add(new TextBlock { Text = node.About, Classes = { "note" } });
        if (node.BlockName.Length > 0)
            body.Children.Add(new TextBlock { Text = node.BlockName, Classes = { "note" } }.Ink(TextBlock.ForegroundProperty, "LogWarn"));
        foreach (var field in node.Fields)
        {
            var (view, show) = FieldKinds.Make(field, Values);
            if (!_shows.TryGetValue(field.Id, out var shows)) _shows[field.Id] = shows = new();
            shows.Add(show);
            body.Children.Add(view);
        }
        var card = new Border { Classes = { "card" }, Padding = new Thickness(12, 9), Child = body, Name = "node_" + node.Id };
        if (node.Tip.Length > 0) ToolTip.SetTip(card, node.Tip);
        _nodes.Add((node, card));
        return card;
    }
}
