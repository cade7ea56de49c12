using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.TextFormatting;

namespace VelteVan.Controls;

/// <summary>Страница журнала: выделяемый текст, занимающий всё отведённое ему место.</summary>
public class LogPage : SelectableTextBlock
{
    protected override TextLayout CreateTextLayout(string text)
        => base.CreateTextLayout(text);

    /// <summary>
    /// Takes the whole final size whatever the text measures.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
        => finalSize;
}
