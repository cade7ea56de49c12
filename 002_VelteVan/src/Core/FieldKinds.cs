/*
 * Builds an Avalonia control for each field kind the door describes and ties it to a Values store.
 * Each private builder returns the control and a Show action that copies the stored value into it,
 * while its change handler writes edits back through Values.Set as text. Make picks the builder by
 * kind, names the control, adds the tip, runs Show once, and then puts the control under a
 * caption. A single checkbox is the exception and is not wrapped. Numbers are always stored in
 * invariant form.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;

namespace VelteVan.Core;

/// <summary>
/// The text Values holds for a JSON scalar, and the control of each field kind, bound to Values:
/// the value is read when the control is built or shown again, and set on every change.
/// </summary>
public static class FieldKinds
{
    /// <summary>
    /// Numbers that fit a long print as whole numbers, and others go through double, so 42 gives
    /// "42" and 0.5 gives "0.5". Arrays and objects keep their raw JSON, and a missing or null
    /// value becomes the empty string.
    /// </summary>
    public static string Text(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? "",
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Number => value.TryGetInt64(out var whole)
            ? whole.ToString(CultureInfo.InvariantCulture)
            : value.GetDouble().ToString(CultureInfo.InvariantCulture),
        JsonValueKind.Undefined or JsonValueKind.Null => "",
        _ => value.GetRawText(),
    };

    /// <summary>The field's control and the action that shows the value Values holds now.</summary>
    public static (Control View, Action Show) Make(Field field, Values values)
    {
        // Any kind not listed, the empty one included, becomes a plain text line. "slider" and
        // "quality" share one builder.
        var (input, show) = field.Kind switch
        {
            "checkbox" => Check(field, values),
            "checkboxes" => Checks(field, values),
            "radio" => Radio(field, values),
            "select" => Select(field, values),
            "number" => Number(field, values),
            "slider" or "quality" => Slider(field, values),
            _ => Line(field, values),
        };
        // The name is made from the field id, so the id "size" gives "field_size".
        input.Name = "field_" + field.Id;
        if (field.Tip.Length > 0) ToolTip.SetTip(input, field.Tip);
        // The change handlers are already attached at this point. Show can therefore fire one,
        // which writes the shown value straight back through Set; Checks blocks this with its
        // showing flag.
        show();
        // A lone checkbox already shows its title as Content, so it gets no caption. The returned
        // Show still acts on the inner control when a panel wraps it.
        if (field.Kind == "checkbox") return (input, show);
        var panel = new StackPanel { Spacing = 3 };
        panel.Children.Add(new TextBlock { Text = field.Name, Classes = { "factname" } });
        panel.Children.Add(input);
        return (panel, show);
    }

    /// <summary>
    /// Writes at most four decimals with a dot and drops trailing zeros: 2.50 gives "2.5", 1/3
    /// gives "0.3333" and 5 gives "5".
    /// </summary>
    private static string Invariant(double number) => number.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads with a dot whatever the system culture is. Empty or unreadable text yields the
    /// fallback.
    /// </summary>
    private static double Parse(string text, double fallback)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : fallback;

    /// <summary>
    /// Only a tick counts as "true"; an unticked or indeterminate box stores "false".
    /// </summary>
    private static (Control, Action) Check(Field field, Values values)
    {
        var box = new CheckBox { Content = field.Name };
        box.IsCheckedChanged += (_, _) => values.Set(field, box.IsChecked == true ? "true" : "false");
        return (box, () => box.IsChecked = values.IsOn(field));
    }

    private static (Control, Action) Checks(Field field, Values values)
    {
        var row = new WrapPanel { Orientation = Orientation.Horizontal };
        var boxes = field.Options.Select(option => new CheckBox
        {
            Content = option.Name, Tag = option.Key, Margin = new Avalonia.Thickness(0, 0, 14, 0)
        }).ToList();
        // While Show sets the boxes one by one, each change would otherwise write a half-updated
        // mix of old and new picks back through Set.
        var showing = false;
        foreach (var box in boxes)
        {
            // The picks are kept in the options' order, one key a line.
            box.IsCheckedChanged += (_, _) =>
            {
                if (!showing)
                    values.Set(field, string.Join(Values.ListSeparator,
                        boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag!)));
            };
            row.Children.Add(box);
        }
        return (row, () =>
        {
            var picked = values.Picked(field);
            showing = true;
            foreach (var box in boxes) box.IsChecked = picked.Contains((string)box.Tag!);
            showing = false;
        });
    }

    private static (Control, Action) Radio(Field field, Values values)
    {
        var row = new WrapPanel { Orientation = Orientation.Horizontal };
        // Each build gets its own random group name. Radio sets of different fields, or of one
        // field built twice, therefore never uncheck each other.
        var group = "radio_" + Guid.NewGuid().ToString("N");
        foreach (var option in field.Options)
        {
            var button = new RadioButton { Content = option.Name, GroupName = group, Tag = option.Key, Margin = new Avalonia.Thickness(0, 0, 14, 0) };
            // Only the button being turned on writes. The one turned off by the same click stays
            // silent.
            button.IsCheckedChanged += (_, _) => { if (button.IsChecked == true) values.Set(field, option.Key); };
            row.Children.Add(button);
        }
        return (row, () =>
        {
            var key = values.Get(field);
            // A stored key that matches no option leaves every button unchecked.
            foreach (var button in row.Children.OfType<RadioButton>()) button.IsChecked = (string)button.Tag! == key;
        });
    }

    private static (Control, Action) Select(Field field, Values values)
    {
        var combo = new ComboBox { MinWidth = 160 };
        foreach (var option in field.Options) combo.Items.Add(new ComboBoxItem { Content = option.Name, Tag = option.Key });
        combo.SelectionChanged += (_, _) =>
        {
            // A cleared selection writes nothing, so the stored value stays.
            if (combo.SelectedItem is ComboBoxItem { Tag: string key }) values.Set(field, key);
        };
        return (combo, () =>
        {
            var key = values.Get(field);
            // When no item's key matches, FirstOrDefault gives null and the selection is cleared.
            combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (string)item.Tag! == key);
        });
    }

    private static (Control, Action) Number(Field field, Values values)
    {
        // When the door gives no Min, Max or Step, the range is ±1e9 with a step of 1.
        var spin = new NumericUpDown
        {
            Minimum = (decimal)(field.Min ?? -1e9),
            Maximum = (decimal)(field.Max ?? 1e9),
            Increment = (decimal)(field.Step ?? 1),
            FormatString = "0.####",
            MinWidth = 140,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        spin.ValueChanged += (_, e) =>
        {
            // A cleared box has no value, so nothing is written.
            if (e.NewValue is { } number) values.Set(field, Invariant((double)number));
        };
        // Unreadable or empty stored text starts at Min, or at 0 when there is none. For example,
        // "" with Min 5 shows 5.
        return (spin, () => spin.Value = (decimal)Parse(values.Get(field), field.Min ?? 0));
    }

    private static (Control, Action) Slider(Field field, Values values)
    {
        // "quality" ignores the door's Min, Max and Step and is fixed at 1–100, with steps of 1
        // and 10. Other sliders default to 0–100, and their large step is ten small ones, so a
        // step of 0.5 gives 5.
        var quality = field.Kind == "quality";
        var slider = new Slider
        {
            Minimum = quality ? 1 : field.Min ?? 0,
            Maximum = quality ? 100 : field.Max ?? 100,
            SmallChange = quality ? 1 : field.Step ?? 1,
            LargeChange = quality ? 10 : (field.Step ?? 1) * 10,
            TickFrequency = quality ? 1 : field.Step ?? 1,
            IsSnapToTickEnabled = true,
            MinWidth = 200,
        };
        var shown = new TextBlock { Classes = { "num" }, MinWidth = 36, VerticalAlignment = VerticalAlignment.Center };
        // The label and the stored value come from the same new value, so they stay in step while
        // the slider is dragged.
        slider.ValueChanged += (_, e) =>
        {
            shown.Text = Invariant(e.NewValue);
            values.Set(field, Invariant(e.NewValue));
        };
        var row = new DockPanel();
        DockPanel.SetDock(shown, Dock.Right);
        row.Children.Add(shown);
        row.Children.Add(slider);
        return (row, () =>
        {
            // The label is set here as well. When the stored value equals the slider's current
            // one, ValueChanged does not fire and the label would stay blank.
            slider.Value = Parse(values.Get(field), slider.Minimum);
            shown.Text = Invariant(slider.Value);
        });
    }

    private static (Control, Action) Line(Field field, Values values)
    {
        var box = new TextBox { MinWidth = 200 };
        box.PropertyChanged += (_, e) =>
        {
            // PropertyChanged fires for every property, so only Text changes are written.
            if (e.Property == TextBox.TextProperty) values.Set(field, box.Text ?? "");
        };
        return (box, () =>
        {
            var text = values.Get(field);
            // The box is written only when its text differs, so a Show on an unchanged value
            // leaves it as it is.
            if (box.Text != text) box.Text = text;
        });
    }
}
