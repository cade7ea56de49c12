using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace VelteVan.Core;

/// <summary>
/// An error of the window is written to logs and told, and the window goes on.
/// </summary>
public static class Guard
{
    public static Action<string>? Told { get; set; }

    public static void Install()
    {
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Write(e.Exception);
            e.Handled = true;
            Told?.Invoke(e.Exception.Message);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Write(e.Exception);
            e.SetObserved();
            var message = e.Exception.InnerException?.Message ?? e.Exception.Message;
            Dispatcher.UIThread.Post(() => Told?.Invoke(message));
        };
    }

    private static void Write(Exception error)
    {
        try
        {
            Directory.CreateDirectory(Paths.ProgramLogs);
            File.AppendAllText(Path.Combine(Paths.ProgramLogs, "window_errors.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {error}{Environment.NewLine}");
        }
        catch
        {
            // Нет места для записи — окно всё равно продолжает.
        }
    }
}
