/*
 * Runs a one-off folder-picker session and reports the choice through a file. A hidden, topmost
 * 32x32 window becomes the main window. Once it opens, it shows the folder dialog with a title
 * chosen by Kind, writes the selected path (or null) as JSON to Result, and shuts down with exit
 * code 0. If anything fails, it prints the message to stderr and exits with 1.
 */
using System;
using System.IO;
using System.Text.Json;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;


namespace VelteVan.Core;

internal sealed record FolderPickerRequest(string Kind, string? Start, string Result)
{
    internal static bool Supports(string kind) => kind is "source-folder" or "target-folder";

    internal void Open(IClassicDesktopStyleApplicationLifetime desktop)
    {
        Window owner = new()
        {
            Width = 32,
            Height = 32,
            Opacity = 0,
            ShowInTaskbar = false,
            Topmost = true,
            WindowDecorations = WindowDecorations.None,
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };
        // The app then stays alive until one of the explicit Shutdown calls below, rather than
        // depending on window state.
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        desktop.MainWindow = owner;
        owner.Opened += async (_, _) =>
        {
            try
            {
                string title = Kind == "source-folder" ? Lang.T("Папка-источник") : Lang.T("Папка назначения");
                string? selected = await PathDialogs.OpenFolder(owner.StorageProvider, title, Start);
                // CreateNew throws if Result already exists, which ends the session with exit code
                // 1.
                using (FileStream stream = File.Open(Result, FileMode.CreateNew, FileAccess.Write))
                {
                    JsonSerializer.Serialize(stream, selected);
                }
                desktop.Shutdown(0);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                desktop.Shutdown(1);
            }
        };
    }
}
