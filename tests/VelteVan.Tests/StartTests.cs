/*
 * Checks startup and the window's frame around the runs. It covers the shell host's exit code, the
 * title and version text, and theme looks switched by the menu and by chips in the settings sheet
 * and then kept in the settings file. It also covers font-size steps and reset, opening and
 * closing sheets, an error on the UI thread, the threads box written to parallel_settings.json,
 * the saved window size, and how Settings.Load repairs bad values. Persistence tests close one
 * window and open a second with TestApp.Started, which reads what the first one wrote. The last
 * test has no window and writes the shared settings file directly.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Avalonia.Threading;
using VelteVan.Core;
using Xunit;

namespace VelteVan.Tests;

public class StartTests
{
    [Fact]
    public void TheHostRunsAScriptAndEndsWithItsExitCode()
    {
        // The script takes one parameter, prints it and exits with 3, so both the argument passing
        // and the exit code of Paths.Shell can be checked.
        var script = Path.Combine(Path.GetTempPath(), "veltevan_exit3.ps1");
        File.WriteAllText(script, "param($who)\nWrite-Output \"hello $who\"\nexit 3\n");
        var info = new ProcessStartInfo(Paths.Shell) { RedirectStandardOutput = true };
        foreach (var item in new[] { "-NoProfile", "-File", script, "world" }) info.ArgumentList.Add(item);
        using var process = Process.Start(info)!;
        // Standard output is read to the end before WaitForExit, so a full pipe cannot hold the
        // child up.
        var said = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(3, process.ExitCode);
        Assert.Equal("hello world", said.Trim());
    }

    [AvaloniaFact]
    public async Task TheWindowStartsWithItsTitleAndNoVersion()
    {
        TestApp.Fresh();
        var window = await TestApp.Started();
        Assert.Equal("VelteVan", window.Title);
        Assert.StartsWith("version unknown", window.VersionText.Text);
        window.Close();
    }

    /// <summary>
    /// Looks the key up for the window's current theme variant; a missing key gives Transparent.
    /// </summary>
    private static Color Colour(Window window, string key)
        => ((ISolidColorBrush)(window.TryFindResource(key, window.ActualThemeVariant, out var brush) ? brush! : Brushes.Transparent)).Color;

    [AvaloniaFact]
    public async Task TheMenuAndTheChipsSwitchTheLookWhichComesBack()
    {
        TestApp.Fresh();
        var window = await TestApp.Started();
        var seen = new System.Collections.Generic.HashSet<Color>();
        foreach (var item in new[] { window.ThemeLight, window.ThemeDark, window.ThemeCode })
        {
            // Raising the click event calls the menu item's handler without opening the menu.
            item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            Assert.True(item.IsChecked);
            seen.Add(Colour(window, "AppBg"));
        }
        // Light, dark and code each give their own AppBg colour, so three distinct colours were
        // seen.
        Assert.Equal(3, seen.Count);
        Assert.Equal("CodeDark", Application.Current!.RequestedThemeVariant!.Key);

        window.SheetSettings.Press();
        window.SheetBody.GetLogicalDescendants().OfType<ToggleButton>().First(chip => chip.Content as string == "BRITEREL VAULT DARK").Press();
        Assert.Contains("vault", window.Classes);
        // The vault look is applied as the "vault" class on the window over the Dark variant, and
        // it is saved under "Look".
        Assert.Equal(ThemeVariant.Dark, Application.Current.RequestedThemeVariant);
        Assert.Contains("\"Look\": \"vault\"", File.ReadAllText(Settings.FilePath));
        window.Close();

        var again = await TestApp.Started();
        Assert.True(again.ThemeVault.IsChecked);
        Assert.Contains("vault", again.Classes);
        again.Close();
    }

    /// <summary>
    /// Picks the row-th button showing that sign in the sheet; row 0 steps the base font and row 1
    /// the log font.
    /// </summary>
    private static Button Step(MainWindow window, int row, string sign)
        => window.SheetBody.GetLogicalDescendants().OfType<Button>().Where(button => button.Content as string == sign).ElementAt(row);

    [AvaloniaFact]
    public async Task TheSettingsSheetStepsTheSizesWithinTheirBoundsAndResets()
    {
        TestApp.Fresh();
        var window = await TestApp.Started();
        window.SheetSettings.Press();
        // From the base size of 13 (the value the reset restores), eight steps up end at 15 and
        // twelve steps down at 12.
        for (var i = 0; i < 8; i++) Step(window, 0, "+").Press();
        Assert.Equal(15.0, Application.Current!.Resources["FontBase"]);
        for (var i = 0; i < 12; i++) Step(window, 0, "−").Press();
        Assert.Equal(12.0, Application.Current.Resources["FontBase"]);
        for (var i = 0; i < 8; i++) Step(window, 1, "−").Press();
        Assert.Equal(9.0, Application.Current.Resources["FontLog"]);
        // The log size is saved to the settings file as well as applied as a resource.
        Assert.Equal(9.0, Settings.Load().LogSize);

        // The last button directly in the sheet body resets both sizes to 13 and 10.5.
        window.SheetBody.Children.OfType<Button>().Last().Press();
        Assert.Equal(13.0, Application.Current.Resources["FontBase"]);
        Assert.Equal(10.5, Application.Current.Resources["FontLog"]);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ASheetOpensOnItsButtonAndClosesOnItAgainOnEscAndOnClose()
    {
        TestApp.Fresh();
        var window = await TestApp.Started();
        window.SheetAbout.Press();
        Assert.True(window.SheetHost.IsVisible);
        // While a sheet is open, the zones are hidden.
        Assert.False(window.Zones.IsVisible);
        var names = window.SheetBody.GetLogicalDescendants().OfType<TextBlock>().Select(text => text.Text).ToList();
        Assert.Contains("Avalonia", names);
        Assert.Contains(".NET", names);
        // The about sheet shows two images.
        Assert.Equal(2, window.SheetBody.GetLogicalDescendants().OfType<Image>().Count());
        window.SheetAbout.Press();
        Assert.False(window.SheetHost.IsVisible);

        window.SheetSettings.Press();
        // Escape pressed on the window closes an open sheet.
        window.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
        Assert.False(window.SheetHost.IsVisible);
        window.SheetSettings.Press();
        window.SheetClose.Press();
        Assert.False(window.SheetHost.IsVisible);
        Assert.True(window.Zones.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task AnErrorOnTheUiThreadIsWrittenToldAndTheWindowGoesOn()
    {
        TestApp.Fresh();
        var file = Path.Combine(Paths.ProgramLogs, "window_errors.log");
        if (File.Exists(file)) File.Delete(file);
        var window = await TestApp.Started();
        // The exception is thrown in a posted job. It is written with its type to
        // window_errors.log, echoed in the terminal and reported in the status, and the window
        // keeps working.
        Dispatcher.UIThread.Post(() => throw new System.InvalidOperationException("сломано нарочно"));
        await TestApp.Until(() => File.Exists(file));
        Assert.Contains("System.InvalidOperationException: сломано нарочно", File.ReadAllText(file));
        Assert.Contains("[GUI ERROR] сломано нарочно", TestApp.Log(window));
        Assert.Equal("Ошибка окна записана в logs.", window.StatusText.Text);

        window.SheetAbout.Press();
        Assert.True(window.SheetHost.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheThreadsBoxWritesClampsAndKeepsTheStoredCount()
    {
        TestApp.Fresh();
        var window = await TestApp.Started();
        var file = Path.Combine(Paths.Runtime, "parallel_settings.json");
        // Blanks and line breaks are collapsed, so the check does not depend on how the JSON is
        // indented.
        string Written() => string.Join(" ", File.ReadAllText(file).Split((char[])[' ', '\n', '\r'], System.StringSplitOptions.RemoveEmptyEntries));
        TestApp.Type(window.ThreadsBox, "5");
        Assert.Equal("{ \"parallel_enabled\": true, \"worker_count\": 5 }", Written());
        TestApp.Type(window.ThreadsBox, "1");
        // One thread turns parallel work off but keeps the stored worker count of 5.
        Assert.Equal("{ \"parallel_enabled\": false, \"worker_count\": 5 }", Written());
        TestApp.Type(window.ThreadsBox, "abc");
        // Text that is not a number puts back the last good value, 1.
        Assert.Equal("1", window.ThreadsBox.Text);
        TestApp.Type(window.ThreadsBox, "30");
        // 30 is clamped to 24, and the clamped value is written.
        Assert.Equal("24", window.ThreadsBox.Text);
        Assert.Contains("\"worker_count\": 24", Written());
        // Down lowers 24 to 23; the two Up presses then reach 25, which is clamped back to 24.
        TestApp.Type(window.ThreadsBox, "24", Key.Down);
        Assert.Equal("23", window.ThreadsBox.Text);
        window.ThreadsUp.Press();
        window.ThreadsUp.Press();
        Assert.Equal("24", window.ThreadsBox.Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheWindowSizeIsSavedOnCloseAndUsedAgain()
    {
        TestApp.Fresh();
        var window = await TestApp.Started();
        window.Width = 1300;
        window.Height = 777;
        // The test waits until the new size takes effect, so the size saved on close is 1300 by
        // 777.
        await TestApp.Until(() => window.ClientSize.Width == 1300);
        window.Close();
        var again = await TestApp.Started();
        Assert.Equal(1300, again.Width);
        Assert.Equal(777, again.Height);
        again.Close();
    }

    [Fact]
    public void SettingsAreCleanedUpOnLoad()
    {
        // The unknown look "neon" ends as "codedark", a UiShift of 3.7 is cut to 2.0, a LogSize of
        // 20 goes back to UsualLogSize, and null strings become empty.
        File.WriteAllText(Settings.FilePath, "{\"look\": \"neon\", \"UiShift\": 3.7, \"LogSize\": 20, \"Lang\": null, \"SourceFolder\": null}");
        var settings = Settings.Load();
        Assert.Equal(("codedark", 2.0, Settings.UsualLogSize, "", ""), (settings.Look, settings.UiShift, settings.LogSize, settings.Lang, settings.SourceFolder));
        // JSON cut off before its closing brace is dropped as a whole, so Look falls back to
        // "codedark".
        File.WriteAllText(Settings.FilePath, "{\"UiShift\": 0.3, \"Look\": \"light\"");
        Assert.Equal("codedark", Settings.Load().Look);
        File.WriteAllText(Settings.FilePath, "{\"UiShift\": 0.3, \"Look\": \"light\"}");
        // A UiShift of 0.3 is raised to 0.5, and a valid look is kept.
        Assert.Equal((0.5, "light"), (Settings.Load().UiShift, Settings.Load().Look));
    }
}
