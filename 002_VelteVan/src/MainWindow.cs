/*
 * Builds the settings and about sheets and wires the worker-thread counter, all on the shared
 * _settings object and the _into target that Open and Add fill. Theme chips call SetTheme. Font
 * chips and size steppers write through setter delegates and then call FontsChanged, which saves,
 * applies the fonts and rebuilds the sheet. The thread count is kept in _threads and stored in a
 * small JSON file; it is read once in WireThreads and rewritten only when the clamped value
 * actually changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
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
using Image = Avalonia.Controls.Image;

namespace VelteVan;

public partial class MainWindow : Window
{
    private void FillSettings()
    {
        Head("SETTINGS");
        var (left, right) = Columns();

        Open(left, "ЦВЕТА");
        var looks = Chips();
        // Each chip is checked when its look key matches the saved Look, so exactly one of these
        // four is lit for any of these keys.
        foreach (var (look, title) in new[]
                 {
                     ("codedark", "BRITEREL CODE DARK"),
                     ("vault", "BRITEREL VAULT DARK"),
                     ("dark", "BRITEREL DARK"),
                     ("light", "BRITEREL LIGHT")
                 })
            looks.Children.Add(Chip(title, _settings.Look == look, "", () => SetTheme(look)));
        Add(looks);

        // Inter and JetBrains Mono are added by hand so they always pass the filter below, even
        // when they are not among the system fonts. The match ignores case.
        var installed = new HashSet<string>(FontManager.Current.SystemFonts.Select(font => font.Name), StringComparer.OrdinalIgnoreCase)
        {
            "Inter",
            "JetBrains Mono"
        };

        Open(right, "ШРИФТ ОКНА");
        // The window size is shown as Between plus the stored shift and written back as size minus
        // Between. A displayed 13 therefore stores 13 − Between, so the 12–15 range holds for the
        // shown value.
        FontRow(WindowFonts.Where(installed.Contains), _settings.UiFont, family => _settings.UiFont = family,
            Between + _settings.UiShift, 12, 15, size => _settings.UiShift = size - Between);
        Note("Размер — основного текста; названия, подписи и бейджи идут за ним.");

        Open(right, "ШРИФТ ТЕРМИНАЛА");
        FontRow(TerminalFonts.Where(installed.Contains), _settings.LogFont, family => _settings.LogFont = family,
            _settings.LogSize, 9, 14, size => _settings.LogSize = size);

        var reset = new Button
        {
            Content = Lang.T("К УМОЛЧАНИЯМ"),
            Classes = { "small" },
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 10, 0, 0)
        };
        ToolTip.SetTip(reset, Lang.T("Вернуть папку загрузок, тему, шрифты и размеры к значениям программы."));
        // Empty font names make each row fall back to its first font. Sizes return to shift 0 and
        // terminal 10.5, and the theme goes back to codedark.
        reset.Click += (_, _) =>
        {
            _settings.UiFont = _settings.LogFont = "";
            _settings.UiShift = 0;
            _settings.LogSize = 10.5;
            ApplyFonts();
            SetTheme("codedark");
        };
        // The button goes straight into SheetBody below the columns; _into is cleared so no later
        // Add lands in the last opened section.
        _into = null;
        SheetBody.Children.Add(reset);
    }

    private void FontRow(IEnumerable<string> families, string chosen, Action<string> setFamily,
        double size, double min, double max, Action<double> setSize)
    {
        // An empty family, as left by the reset, is the row's default: its first font (Inter for
        // the window, JetBrains Mono for the terminal).
        if (chosen.Length == 0) chosen = families.FirstOrDefault() ?? "";
        var row = Chips();

        foreach (var family in families)
        {
            var chip = new ToggleButton
            {
                Content = family,
                Classes = { "switch" },
                FontFamily = App.Family(family),
                IsChecked = string.Equals(family, chosen, StringComparison.OrdinalIgnoreCase)
            };
            chip.Click += (_, _) =>
            {
                setFamily(family);
                FontsChanged();
            };
            row.Children.Add(chip);
        }

        var minus = new Button { Content = "−", Classes = { "small" }, Padding = new Thickness(10, 0) };
        var value = new TextBlock
        {
            Text = size.ToString("0.#", CultureInfo.InvariantCulture),
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 34,
            TextAlignment = TextAlignment.Center
        };
        var plus = new Button { Content = "+", Classes = { "small" }, Padding = new Thickness(10, 0) };

        // size is a captured local that is updated on each step, so repeated clicks step from the
        // new value. At the limit nothing is saved: at 14 with max 14, plus gives next 14, which
        // equals size, and the method returns.
        void Step(double by)
        {
            var next = Math.Clamp(size + by, min, max);
            if (next == size) return;
            size = next;
            setSize(next);
            FontsChanged();
        }

        minus.Click += (_, _) => Step(-0.5);
        plus.Click += (_, _) => Step(0.5);

        var stepper = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 0, 0, 0) };
        stepper.Children.Add(minus);
        stepper.Children.Add(value);
        stepper.Children.Add(plus);
        row.Children.Add(stepper);
        Add(row);
    }

    /// <summary>
    /// The order matters: the new values are persisted, then pushed to the app, and then the sheet
    /// is rebuilt so the chips and numbers reflect them.
    /// </summary>
    private void FontsChanged()
    {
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
        // Logos come from the embedded avares assets; the stream is disposed when the method
        // returns.
        using var stream = AssetLoader.Open(new Uri("avares://VelteVan/Assets/brand/" + file));
        return new Bitmap(stream);
    }

    private static Image Sharp(Image image)
    {
        // The logos are 1600-pixel files shown at 40–56 pixels high, so high-quality interpolation
        // keeps the downscale from looking jagged.
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
        return image;
    }

    private static Button Link(string domain)
    {
        var link = new Button
        {
            Content = domain,
            Classes = { "crumb", "link" },
            Padding = new Thickness(0, 1),
            Margin = new Thickness(0, 0, 16, 0)
        };
        link.Click += (_, _) =>
        {
            // Opens the https address through the shell. Any failure to start a browser is
            // swallowed, so a click never throws.
            try { Process.Start(new ProcessStartInfo("https://" + domain) { UseShellExecute = true }); }
            catch { }
        };
        return link;
    }

    private void FillAbout()
    {
        // Only the "light" look gets the light logo; the three dark looks share the dark one.
        SheetBody.Children.Add(Sharp(new Image
        {
            Source = Brand(_settings.Look == "light" ? "Briterel_Logo_Light_1600.png" : "Briterel_Logo_Dark_1600.png"),
            Height = 56,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 10)
        }));
        Head("Image Tools");
        Note("Пакетная обработка изображений и картинок внутри документов: конвертация, PDF, обрезка и резка, размер и DPI, цвет, листы для печати. Исходные файлы не меняются: результат кладётся в папку назначения. Портативная: всё своё хранит рядом с собой.");
        _into = null;

        var (left, right) = Columns();
        Open(left, "ВЕРСИЯ И ПЛАТФОРМА");
        // A missing version shows as a dash rather than an empty value.
        Pair("Версия", Paths.Version ?? "—", 130);
        Pair("Система", RuntimeInformation.OSDescription, 130);
        Pair(".NET", Environment.Version.ToString(), 130);
        Pair("Avalonia", typeof(AvaloniaObject).Assembly.GetName().Version?.ToString() ?? "", 130);

        Open(right, "ПАПКИ");
        Pair("Программа", Paths.Root, 130);
        Pair("Настройки окна", Settings.FilePath, 130);
        Pair("Журналы", Paths.ProgramLogs, 130);
        Pair("Источник", _source, 130);
        Pair("Назначение", _target, 130);

        Open(Below(), "АВТОР");
        Add(Sharp(new Image
        {
            Source = Brand(_settings.Look == "light" ? "Privedor_Logo_Light_1600.png" : "Privedor_Logo_Dark_1600.png"),
            Height = 40,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 2, 0, 4)
        }));
        var links = new StackPanel { Orientation = Orientation.Horizontal };
        links.Children.Add(Link("studio.example"));
        links.Children.Add(Link("author.example"));
        Add(links);
        _into = null;
    }

    /// <summary>
    /// A released build keeps the file under Config; otherwise it lives under Runtime.
    /// </summary>
    private static string ThreadsFile => Paths.Released
        ? Path.Combine(Paths.Config, "parallel_settings.json")
        : Path.Combine(Paths.Runtime, "parallel_settings.json");

    private void WireThreads()
    {
        _threads = ReadThreads().Active;
        ThreadsBox.Text = _threads.ToString(CultureInfo.InvariantCulture);
        ThreadsUp.Click += (_, _) => SetThreads(_threads + 1);
        ThreadsDown.Click += (_, _) => SetThreads(_threads - 1);
        ThreadsBox.LostFocus += (_, _) => TakeThreads();
        ThreadsBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                TakeThreads();
                // Enter commits the typed value and moves focus to Shell, so the box's LostFocus
                // handler runs no further on this edit.
                Shell.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                // The typed text is taken first, so Up steps from what the user typed: typing 5
                // and pressing Up gives 6.
                TakeThreads();
                SetThreads(_threads + 1);
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                TakeThreads();
                SetThreads(_threads - 1);
                e.Handled = true;
            }
        };
    }

    private void TakeThreads()
    {
        if (int.TryParse((ThreadsBox.Text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var threads))
        {
            SetThreads(threads);
            return;
        }
        // Unparseable text is replaced with the last good value instead of being kept.
        ThreadsBox.Text = _threads.ToString(CultureInfo.InvariantCulture);
    }

    private void SetThreads(int threads)
    {
        // The box is rewritten even when nothing changes, so an entry of 0 shows as 1. The file is
        // written only on a real change.
        threads = Math.Clamp(threads, 1, MostThreads);
        ThreadsBox.Text = threads.ToString(CultureInfo.InvariantCulture);
        if (threads == _threads) return;
        _threads = threads;
        WriteThreads(threads);
    }

    private static (int Active, int Count) ReadThreads()
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(ThreadsFile));
            var root = document.RootElement;
            // Only a JSON true enables parallel work; false, a string or a missing key all count
            // as off.
            var enabled = root.TryGetProperty("parallel_enabled", out var flag) && flag.ValueKind == JsonValueKind.True;
            var count = root.TryGetProperty("worker_count", out var workers) && workers.TryGetInt32(out var number)
                ? Math.Clamp(number, 1, MostThreads)
                : 8;
            // When parallel work is off, the active count is 1 but the stored count is still
            // returned. For example, {"parallel_enabled":false,"worker_count":6} yields (1, 6). A
            // missing or unreadable file gives (1, 8).
            return (enabled ? count : 1, count);
        }
        catch
        {
            return (1, 8);
        }
    }

    private void WriteThreads(int threads)
    {
        try
        {
            var structure = new JsonObject
            {
                ["parallel_enabled"] = threads > 1,
                ["worker_count"] = threads > 1 ? threads : ReadThreads().Count
            };
            Directory.CreateDirectory(Path.GetDirectoryName(ThreadsFile)!);
            var temporary = ThreadsFile + ".tmp";
            // The JSON is written to a .tmp file without a BOM and then moved over the real file,
            // so the real file is replaced only once the full text is on disk.
            File.WriteAllText(temporary, structure.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n",
                new UTF8Encoding(false));
            File.Move(temporary, ThreadsFile, true);
        }
        catch (Exception exception)
        {
            // A failed write only shows a status message. _threads keeps the new value even though
            // the file does not.
            SetStatus(Lang.F("Число потоков не записано: {0}", exception.Message));
        }
    }
}
