using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Threading;
using VelteVan.Controls;
using VelteVan.Core;

namespace VelteVan;

// The terminal: the door's lines in pages of coloured runs.
public partial class MainWindow
{
    private void AppendLines(IEnumerable<string> lines, bool ansi)
    {
        foreach (var line in lines)
        {
            // The pieces are the line without its codes: the whole log keeps that text.
            List<(string Text, Hue Hue)> pieces = ansi ? _ansi.Split(line) : [(line, new Hue(LogTones.Of(line)))];
            if (_logAll.Length < LogAllLimit) _logAll.AppendJoin("", pieces.Select(piece => piece.Text)).Append('\n');
            if (_pageLines.Count == 0 || _pageLines[^1] >= PageLines)
            {
                LogPages.Children.Add(new LogPage { TextWrapping = TextWrapping.Wrap });
                _pageLines.Add(0);
                _pageRuns.Add(0);
            }
            var page = (LogPage)LogPages.Children[^1];
            page.Inlines ??= new InlineCollection();
            if (_pageLines[^1] > 0) page.Inlines.Add(new LineBreak());
            foreach (var (text, hue) in pieces)
            {
                var run = new Run(text) { Foreground = Brush(hue) };
                page.Inlines.Add(run);
                _logRuns.Add((run, hue));
                _pageRuns[^1]++;
            }
            _pageLines[^1]++;
            _logShown++;
        }
        // Whole pages go from the top, so at most LogLimit lines stay on screen.
        while (_logShown > LogLimit && _pageLines.Count > 1)
        {
            _logShown -= _pageLines[0];
            _logRuns.RemoveRange(0, _pageRuns[0]);
            _pageLines.RemoveAt(0);
            _pageRuns.RemoveAt(0);
            LogPages.Children.RemoveAt(0);
        }
        if (_scrollPosted) return;
        _scrollPosted = true;
        Dispatcher.UIThread.Post(() =>
        {
            _scrollPosted = false;
            LogScroll.ScrollToEnd();
        }, DispatcherPriority.Background);
    }

    private IBrush? Brush(Hue hue)
        => this.TryFindResource(hue.Key, ActualThemeVariant, out var brush) ? brush as IBrush : null;

    /// <summary>After a theme change each run takes its tone's brush of the new theme.</summary>
    private void Recolour()
    {
        foreach (var (run, hue) in _logRuns) run.Foreground = Brush(hue);
    }

    private async void CopyLog()
    {
        if (Clipboard is not { } clipboard) return;
        await clipboard.SetTextAsync(_logAll.ToString());
        SetStatus("Журнал скопирован.");
    }

    private void ClearLog()
    {
        LogPages.Children.Clear();
        _pageLines.Clear();
        _pageRuns.Clear();
        _logRuns.Clear();
        _logShown = 0;
        _logAll.Clear();
        _ansi.Reset();
    }

    /// <summary>The terminal takes the whole window, and gives it back.</summary>
    private void ToggleWide()
    {
        _wide = !_wide;
        LeftZone.IsVisible = !_wide;
        Grid.SetColumn(RightZone, _wide ? 0 : 2);
        Grid.SetColumnSpan(RightZone, _wide ? 3 : 1);
        if (WideLogButton.Content is Avalonia.Controls.Shapes.Path icon) icon.Tag = _wide ? "minimize-2" : "maximize-2";
    }

    /// <summary>Opens a folder in the system's file manager, creating it when missing; a file opens its folder.</summary>
    private void OpenFolder(string path)
    {
        try
        {
            var folder = File.Exists(path) ? Path.GetDirectoryName(path)! : path;
            Directory.CreateDirectory(folder);
            Open(folder);
        }
        catch (Exception error)
        {
            SetStatus(Lang.F("Не открылось: {0}", error.Message));
        }
    }

    /// <summary>The system's own program for a file or folder.</summary>
    private void Open(string path)
    {
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        SetStatus(Lang.F("Открыто: {0}", path));
    }
}
