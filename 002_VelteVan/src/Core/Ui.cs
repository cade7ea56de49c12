using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

namespace VelteVan.Core;

/// <summary>
/// Code-behind собирает контролы сам. Значение из ресурсов привязывается
/// к свойству с приоритетом LocalValue, так что смена темы обновляет и их.
/// </summary>
public static class Ui
{
    /// <summary>
    /// Returns the control so that setup calls can be chained.
    /// </summary>
    public static T Ink<T>(this T control, AvaloniaProperty property, string key) where T : Control
    {
        control.Bind(property, control.GetResourceObservable(key), BindingPriority.LocalValue);
        return control;
    }
}
