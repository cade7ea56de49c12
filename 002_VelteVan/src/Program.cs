using System;
using Avalonia;
using VelteVan.Core;

namespace VelteVan;

public static class Program
{
    /// <summary>--walk: the window shows every part once off screen and closes.</summary>
    public static bool Walk { get; private set; }

    /// <summary>--pick: the door asks the user for a folder; no main window.</summary>
    internal static FolderPickerRequest? Pick { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        Pick = PickOf(args);
        Walk = Pick is null && Array.IndexOf(args, "--walk") >= 0;
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    // --pick <kind> [--start <path>] --result <file>; anything else is no picker.
    internal static FolderPickerRequest? PickOf(string[] args)
    {
        string? After(string flag)
        {
            var at = Array.IndexOf(args, flag);
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        }
        var kind = After("--pick");
        var result = After("--result");
        return kind is not null && result is not null && FolderPickerRequest.Supports(kind)
            ? new FolderPickerRequest(kind, After("--start"), result)
            : null;
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}
