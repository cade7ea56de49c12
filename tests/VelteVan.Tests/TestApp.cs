using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(VelteVan.Tests.TestApp))]
// The tests share the program folder's settings, runtime and input.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VelteVan.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Lets the window work (the door answers in other processes) until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, int seconds = 60)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > end) throw new TimeoutException("the condition did not come true");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(40);
        }
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Settings as on a first start, in the given language.</summary>
    public static void Fresh(string lang = "ru")
    {
        System.IO.Directory.CreateDirectory(Core.Paths.Runtime);
        foreach (var file in new[] { Core.Settings.FilePath, System.IO.Path.Combine(Core.Paths.Runtime, "parallel_settings.json"), Core.PathHistory.FilePath })
            System.IO.File.Delete(file);
        System.IO.File.WriteAllText(Core.Settings.FilePath, "{\"Lang\": \"" + lang + "\"}");
    }

    /// <summary>A fresh input folder of pictures made with ImageMagick, and no output.</summary>
    public static string Images(int count, int width = 40)
    {
        var input = System.IO.Path.Combine(Core.Paths.Root, "input");
        foreach (var folder in new[] { input, System.IO.Path.Combine(Core.Paths.Root, "output") })
            if (System.IO.Directory.Exists(folder)) System.IO.Directory.Delete(folder, true);
        System.IO.Directory.CreateDirectory(input);
        for (var i = 0; i < count; i++)
            System.Diagnostics.Process.Start("convert-im6.q16", ["-size", $"{width + i}x{width * 3 / 4}", "gradient:red-blue", System.IO.Path.Combine(input, $"pic{i:00}.png")])!.WaitForExit();
        return input;
    }

    /// <summary>The terminal's text as shown.</summary>
    public static string Log(MainWindow window) => string.Join("\n", window.LogPages.Children.OfType<Controls.LogPage>()
        .Select(page => string.Concat(page.Inlines!.Select(inline => inline is Avalonia.Controls.Documents.Run run ? run.Text : "\n"))));

    /// <summary>The window as the program builds it, opened, with the door's description in.</summary>
    public static async Task<MainWindow> Started()
    {
        var window = new MainWindow();
        window.Show();
        await Until(() => window.SectionRow.Children.Count > 0);
        return window;
    }

    public static T Named<T>(this Control root, string name) where T : Control
        => root.GetLogicalDescendants().OfType<T>().First(control => control.Name == name);

    /// <summary>Text typed into a box, then a key.</summary>
    public static void Type(TextBox box, string text, Avalonia.Input.Key key = Avalonia.Input.Key.Enter)
    {
        box.Text = text;
        box.RaiseEvent(new Avalonia.Input.KeyEventArgs { RoutedEvent = Avalonia.Input.InputElement.KeyDownEvent, Key = key });
    }

    public static void Press(this Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}
