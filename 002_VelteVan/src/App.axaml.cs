using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using VelteVan.Core;

namespace VelteVan;

public partial class App : Application
{
    /// <summary>Code Dark: its own colours, everything else as Dark.</summary>
    public static readonly ThemeVariant CodeDark = new("CodeDark", ThemeVariant.Dark);

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        Guard.Install();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            if (Program.Pick is { } pick) pick.Open(desktop);
            else desktop.MainWindow = new MainWindow();
        }
        base.OnFrameworkInitializationCompleted();
    }

    // "vault" is Dark; the window's class "vault" gives it its own panels.
    public static ThemeVariant Variant(string look) => look switch
    {
        "light" => ThemeVariant.Light,
        "codedark" => CodeDark,
        _ => ThemeVariant.Dark,
    };

    public static void SetFonts(string ui, string log)
    {
        Set("FontUi", ui.Length == 0 ? Family("Inter") : Family(ui));
        Set("FontGrid", log.Length == 0 ? Family("JetBrains Mono") : Family(log));
    }

    // Titles, captions and badges follow the window's size.
    public static void SetSizes(double uiShift, double logSize)
    {
        var size = 13 + uiShift;
        Set("FontBase", size);
        Set("FontSmall", size - 2);
        Set("FontTitle", size + 2);
        Set("FontLog", logSize);
    }

    // Inter comes with the program; any other name falls back to what the system has.
    public static FontFamily Family(string name) => name == "Inter"
        ? new FontFamily("fonts:Inter#Inter, $Default")
        : new FontFamily(name + ", monospace, $Default");

    private static void Set(string key, object value)
    {
        if (Current is { } app) app.Resources[key] = value;
    }
}
