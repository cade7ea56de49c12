/*
 * Builds the settings and about sheets of the main window and keeps the worker-thread count in
 * step with a JSON file. In the settings sheet, each font or size click saves the settings,
 * reapplies fonts to the app and calls FillSheet. FillAbout shows the brand images, version and
 * folder details, and two link buttons. WireThreads hooks up the thread box and its arrow buttons.
 * Every edit to the thread count then goes through SetThreads, which clamps the value and writes
 * the file only when the count actually changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

using VelteVan.Core;

namespace VelteVan;

public partial class MainWindow
{
    private void FillSettings()
    {
        Head("SETTINGS");

        var (left, right) = Columns();

        Open(left, "ЦВЕТА");
        var themes = Chips();
        foreach (var (look, name) in new[] { ("codedark", "BRITEREL CODE DARK"), ("vault", "BRITEREL VAULT DARK"),
                                             ("dark", "BRITEREL DARK"), ("light", "BRITEREL LIGHT") })
            themes.Children.Add(Chip(name, _settings.Look == look, "", () => SetTheme(look)));
        Add(themes);

        // Font rows offer only families found in this case-insensitive set. Inter and JetBrains
        // Mono are added by hand, so they are offered even when the system font list lacks them.
        var installed = new HashSet<string>(Avalonia.Media.FontManager.Current.SystemFonts.Select(font => font.Name), StringComparer.OrdinalIgnoreCase);
        installed.Add("Inter");
        installed.Add("JetBrains Mono");

        Open(right, "ШРИФТ ОКНА");
        // The window row shows and bounds the absolute size, 12 to 15, but stores only its offset
        // from Between in UiShift.
        FontRow(WindowFonts.Where(installed.Contains), _settings.UiFont, family => _settings.UiFont = family,
            Between + _settings.UiShift, 12, 15, size => _settings.UiShift = size - Between);
        Note("Размер — основного текста; названия, подписи и бейджи идут за ним.");
        Open(right, "ШРИФТ ТЕРМИНАЛА");
        FontRow(TerminalFonts.Where(installed.Contains), _settings.LogFont, family => _settings.LogFont = family,
            _settings.LogSize, 9, 14, size => _settings.LogSize = size);

        var reset = new Button { Content = Lang.T("К УМОЛЧАНИЯМ") };
        reset.Classes.Add("small");
        reset.HorizontalAlignment = HorizontalAlignment.Left;
        reset.Margin = new Thickness(0, 10, 0, 0);
        ToolTip.SetTip(reset, Lang.T("Вернуть папку загрузок, тему, шрифты и размеры к значениям программы."));
        // Empty font names fall back to JetBrains Mono in FontRow. The log size returns to 10.5,
        // and the theme goes back to codedark.
        reset.Click += (_, _) => { _settings.UiFont = _settings.LogFont = ""; _settings.UiShift = 0; _settings.LogSize = 10.5; ApplyFonts(); SetTheme("codedark"); };
        // Clears the section target, because the reset button goes straight into SheetBody rather
        // than into a column.
        _into = null;
        SheetBody.Children.Add(reset);
    }

    private void FontRow(IEnumerable<string> families, string chosen, Action<string> setFamily, double size, double min, double max, Action<double> setSize)
    {
        // An empty stored family means the default, so JetBrains Mono is the one shown as checked.
        if (chosen.Length == 0) chosen = "JetBrains Mono";

        var line = Chips();
        foreach (var family in families)
        {
            // Checking is case-insensitive, so a stored name that differs from the family only in
            // letter case still marks its button.
            var button = new ToggleButton { Content = family, FontFamily = App.Family(family), IsChecked = string.Equals(family, chosen, StringComparison.OrdinalIgnoreCase) };
            button.Classes.Add("switch");
            button.Click += (_, _) => { setFamily(family); FontsChanged(); };
            line.Children.Add(button);
        }
        var smaller = new Button { Content = "−" };
        smaller.Classes.Add("small"); smaller.Padding = new Thickness(10, 0);
        // Formatting with "0.#" shows 10.5 as "10.5" and 11 as "11", whatever the current culture.
        var shown = new TextBlock { Text = size.ToString("0.#", CultureInfo.InvariantCulture), VerticalAlignment = VerticalAlignment.Center, MinWidth = 34, TextAlignment = TextAlignment.Center };
        var larger = new Button { Content = "+" };
        larger.Classes.Add("small"); larger.Padding = new Thickness(10, 0);
        // Each step is 0.5 and is clamped to the row's range: at a log size of 13.5, "+" gives 14,
        // and pressing it again stays at 14. The lambdas capture the size the row was built with,
        // so further steps depend on FontsChanged rebuilding the sheet.
        smaller.Click += (_, _) => { setSize(Math.Max(min, size - 0.5)); FontsChanged(); };
        larger.Click += (_, _) => { setSize(Math.Min(max, size + 0.5)); FontsChanged(); };
        line.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 0, 0, 0), Children = { smaller, shown, larger } });
        Add(line);
    }

    private void FontsChanged()
    {
        // Saves first, so the settings are stored before the fonts are applied and the sheet is
        // redrawn.
        _settings.Save();
        ApplyFonts();
        FillSheet();
    }

    private void ApplyFonts()
    {
        App.SetFonts(_settings.UiFont, _settings.LogFont);
        App.SetSizes(_settings.UiShift, _settings.LogSize);
        OutdateAll();
        CentreWords();
    }

    private static Bitmap Brand(string file)
    {
        using var stream = AssetLoader.Open(new Uri($"avares://VelteVan/Assets/brand/{file}"));
        return new Bitmap(stream);
    }

    private static Image Sharp(Image image)
    {
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
        return image;
    }

    private static Button Link(string domain)
    {
        var button = new Button { Content = domain, Padding = new Thickness(0, 1), Margin = new Thickness(0, 0, 16, 0) };
        button.Classes.Add("crumb");
        button.Classes.Add("link");
        // A failure to open the browser is swallowed, so the click simply does nothing.
        button.Click += (_, _) => { try { Process.Start(new ProcessStartInfo($"https://{domain}") { UseShellExecute = true }); } catch { } };
        return button;
    }

    private void FillAbout()
    {
        var children = SheetBody.Children;
        var hero = new Image { Source = Brand(_settings.Look == "light" ? "Briterel_Logo_Light_1600.png" : "Briterel_Logo_Dark_1600.png"), Height = 56, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 10) };
        children.Add(Sharp(hero));

        Head("Image Tools");
        Note("Пакетная обработка изображений и картинок внутри документов: конвертация, PDF, обрезка и резка, размер и DPI, цвет, листы для печати. Исходные файлы не меняются: результат кладётся в папку назначения. Портативная: всё своё хранит рядом с собой.");
        _into = null;

        var (left, right) = Columns();
        Open(left, "ВЕРСИЯ И ПЛАТФОРМА");
        Pair("Версия", Paths.Version ?? "—", 130);
        Pair("Система", System.Runtime.InteropServices.RuntimeInformation.OSDescription, 130);
        Pair(".NET", Environment.Version.ToString(), 130);
        Pair("Avalonia", typeof(AvaloniaObject).Assembly.GetName().Version?.ToString() ?? "", 130);

        Open(right, "ПАПКИ");
        Pair("Программа", Paths.Root, 130);
        Pair("Настройки окна", Settings.FilePath, 130);
        Pair("Журналы", Paths.ProgramLogs, 130);
        Pair("Источник", _source, 130);
        Pair("Назначение", _target, 130);

        Open(Below(), "АВТОР");
        var privedor = new Image { Source = Brand(_settings.Look == "light" ? "Privedor_Logo_Light_1600.png" : "Privedor_Logo_Dark_1600.png"), Height = 40, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 4) };
        Add(Sharp(privedor));
        var domains = new StackPanel { Orientation = Orientation.Horizontal };
        domains.Children.Add(Link("app.example"));
        domains.Children.Add(Link("studio.example"));
        Add(domains);
        _into = null;
    }

    /// <summary>
    /// Released builds keep the file under the config folder, other builds under the runtime
    /// folder.
    /// </summary>
    private static string ThreadsFile => Paths.Released
        ? Path.Combine(Paths.Config, "parallel_settings.json")
        : Path.Combine(Paths.Runtime, "parallel_settings.json");

    private void WireThreads()
    {
        // Uses Count, which is 1 whenever parallel work is off in the file, even if a larger
        // worker count is stored.
        _threads = ReadThreads().Count;
        ThreadsBox.Text = _threads.ToString(CultureInfo.InvariantCulture);
        ThreadsUp.Click += (_, _) => SetThreads(_threads + 1);
        ThreadsDown.Click += (_, _) => SetThreads(_threads - 1);
        ThreadsBox.LostFocus += (_, _) => TakeThreads();
        // Enter commits the typed value and moves focus to Shell. Up and Down commit the typed
        // value first, so the step starts from what the user typed.
        ThreadsBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { TakeThreads(); Shell.Focus(); e.Handled = true; }
            else if (e.Key == Key.Up) { TakeThreads(); SetThreads(_threads + 1); e.Handled = true; }
            else if (e.Key == Key.Down) { TakeThreads(); SetThreads(_threads - 1); e.Handled = true; }
        };
    }

    private void TakeThreads()
    {
        // Text that does not parse as an integer is replaced by the current count instead of
        // changing it.
        if (int.TryParse((ThreadsBox.Text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var typed)) SetThreads(typed);
        else ThreadsBox.Text = _threads.ToString(CultureInfo.InvariantCulture);
    }

    private void SetThreads(int threads)
    {
        // The text is rewritten before the equality check, so out-of-range input shows its clamped
        // value even when nothing is saved: typing 0 with a count of 1 shows 1 and writes nothing.
        threads = Math.Clamp(threads, 1, MostThreads);
        ThreadsBox.Text = threads.ToString(CultureInfo.InvariantCulture);
        if (threads == _threads) return;
        _threads = threads;
        WriteThreads(threads);
    }

    private static (int Count, int Stored) ReadThreads()
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(ThreadsFile));
            var root = document.RootElement;
            var parallel = root.TryGetProperty("parallel_enabled", out var flag) && flag.ValueKind == JsonValueKind.True;
            // A missing or non-integer worker_count gives 8, and a stored value outside
            // 1..MostThreads is clamped.
            var stored = root.TryGetProperty("worker_count", out var count) && count.TryGetInt32(out var value) ? Math.Clamp(value, 1, MostThreads) : 8;
            return (parallel ? stored : 1, stored);
        }
        catch { return (1, 8); }
    }

    private void WriteThreads(int threads)
    {
        try
        {
            // Setting one thread turns parallel work off but keeps the earlier stored count. For
            // example, with 6 stored, choosing 1 writes false and 6, so turning parallel work back
            // on can restore 6.
            var record = new JsonObject { ["parallel_enabled"] = threads > 1, ["worker_count"] = threads > 1 ? threads : ReadThreads().Stored };
            Directory.CreateDirectory(Path.GetDirectoryName(ThreadsFile)!);
            // Writes to a temporary file and then moves it over the real one, so the target is
            // replaced as a whole rather than left half-written.
            var temp = ThreadsFile + ".tmp";
            // UTF-8 without a byte order mark, indented, and ending in a newline.
            File.WriteAllText(temp, record.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n", new System.Text.UTF8Encoding(false));
            File.Move(temp, ThreadsFile, overwrite: true);
        }
        catch (Exception ex) { SetStatus(Lang.F("Число потоков не записано: {0}", ex.Message)); }
    }
}
