/*
 * Builds the preview card's controls in code and fills it with one source file's before and after
 * pictures, which the door draws on request. A field change, a source change or a page change
 * restarts a one-shot timer, and its tick calls AskPreview, so a burst of edits leads to a single
 * request. AskPreview writes the page's values to a numbered file, awaits Runner.Ask and shows the
 * answer only if no newer request has started since. _previewAt picks the file within
 * PreviewFiles, and _previewMode picks which of the two held bitmaps the frame shows. WirePreview
 * must run before any of the others, since they all use the controls it creates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using VelteVan.Core;

namespace VelteVan;

// The preview card: one source file before and after the page's operation, asked of the door.
public partial class MainWindow
{
    private void WirePreview()
    {
        // These controls are kept in fields because AskPreview and ShowPicture fill them later.
        _pvName = new TextBlock { Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        _pvCount = new TextBlock { Classes = { "num", "caption" }, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0) };
        _pvFacts = new TextBlock { Classes = { "note" } };
        _pvState = new TextBlock { Classes = { "note" }, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextAlignment = Avalonia.Media.TextAlignment.Center };
        var before = Tool("chevron-left", "Предыдущий файл источника.", () => Step(-1));
        var after = Tool("chevron-right", "Следующий файл источника.", () => Step(1));
        // Folding hides only the pictures grid. The head with the name, the counter and the
        // toggles stays, and requests still go out.
        _pvFold = Tool("minimize-2", "Свернуть или развернуть картинки.", () =>
        {
            _previewFolded = !_previewFolded;
            _pvPictures.IsVisible = !_previewFolded;
        });
        var head = new DockPanel();
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // Clicking a ToggleButton flips its own check mark first. ShowPicture then sets every
        // toggle from its Tag, so a click on the toggle that is already checked leaves it checked.
        foreach (var (mode, title) in new[] { ("before", "ДО"), ("after", "ПОСЛЕ") })
        {
            var toggle = new ToggleButton { Content = title, Classes = { "switch" }, Tag = mode, IsChecked = mode == _previewMode, Name = "preview_" + mode };
            toggle.Click += (_, _) =>
            {
                _previewMode = mode;
                ShowPicture();
            };
            _pvModes.Add(toggle);
            tools.Children.Add(toggle);
        }
        tools.Children.Add(before);
        tools.Children.Add(after);
        tools.Children.Add(_pvFold);
        DockPanel.SetDock(tools, Dock.Right);
        head.Children.Add(tools);
        head.Children.Add(new TextBlock { Text = "ПРЕДПРОСМОТР", Classes = { "cardtitle" }, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
        head.Children.Add(_pvCount);
        head.Children.Add(_pvName);
        _pvFrame = new Border { Height = 240, Child = new Image { Stretch = Avalonia.Media.Stretch.Uniform } };
        _pvSide = new StackPanel { Spacing = 4, Children = { _pvFacts } };
        // _pvFrame and _pvState both sit in row 0, so the state text lies over the picture. The
        // facts go below, in row 1.
        _pvPictures = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto"), Children = { _pvFrame, _pvState, _pvSide } };
        Grid.SetRow(_pvSide, 1);
        PreviewCard.Child = new StackPanel { Spacing = 6, Children = { head, _pvPictures } };
        // Each tick stops the timer before asking, so the door gets one request per pause and not
        // one per interval.
        _previewSoon.Tick += (_, _) =>
        {
            _previewSoon.Stop();
            AskPreview();
        };
    }

    /// <summary>The source's files that the page takes: one file, or a folder's files of its formats.</summary>
    private List<string> PreviewFiles()
    {
        var source = SourcePath;
        // Formats are normalised, so "PNG" and ".png" both become ".png". With no page, or a page
        // without formats, the set is empty and Takes accepts every file.
        var formats = _page?.Formats.Select(format => "." + format.TrimStart('.').ToLowerInvariant()).ToHashSet() ?? [];
        bool Takes(string file) => formats.Count == 0 || formats.Contains(Path.GetExtension(file).ToLowerInvariant());
        // A single-file source gives a list of that file, or an empty list when its extension is
        // not taken.
        if (File.Exists(source)) return Takes(source) ? [source] : [];
        if (!Directory.Exists(source)) return [];
        // Only the folder's top level is read. Ordinal order keeps _previewAt pointing at the same
        // file between calls while the folder stays unchanged.
        return Directory.EnumerateFiles(source).Where(Takes).Order(StringComparer.Ordinal).ToList();
    }

    /// <summary>Called when the page, the source or a field changes: a new picture after a short pause.</summary>
    private void ShowPreview()
    {
        var page = _page;
        // The card shows only once _told is set and the page has Preview on. A hidden card leaves
        // values null.
        PreviewCard.IsVisible = _told is not null && page is { Preview: true };
        var values = page is null || !PreviewCard.IsVisible ? null : _store.Of(page);
        // The Changed subscription moves with the values object: the old one is dropped before the
        // new one is taken. A hidden card therefore hears no changes, and no store calls
        // PreviewSoon twice.
        if (_previewValues != values)
        {
            if (_previewValues is not null) _previewValues.Changed -= PreviewSoon;
            _previewValues = values;
            if (values is not null) values.Changed += PreviewSoon;
        }
        if (values is null) return;
        PreviewSoon("");
    }

    /// <summary>
    /// The parameter matches the Changed event's handler and is not used. A restart of the timer
    /// pushes the request back by a full interval.
    /// </summary>
    private void PreviewSoon(string id)
    {
        _previewSoon.Stop();
        _previewSoon.Start();
    }

    private void Step(int by)
    {
        var files = PreviewFiles();
        if (files.Count == 0) return;
        // C# % keeps the sign of the dividend, so Count is added before the second %. With 5
        // files, stepping back from 0 gives ((-1) % 5 + 5) % 5 = 4.
        _previewAt = ((_previewAt + by) % files.Count + files.Count) % files.Count;
        AskPreview();
    }

    private async void AskPreview()
    {
        // A preview needs the page's first operation whose Runs is set. Without one, the card
        // keeps what it showed before.
        if (_page is not { Preview: true } page || page.Operations.FirstOrDefault(node => node.Runs) is not { } node) return;
        var files = PreviewFiles();
        // The number is taken before the empty check, so an empty source also outdates any request
        // still waiting for an answer.
        var asked = ++_previewAsked;
        if (files.Count == 0)
        {
            SetPictures(null, null);
            _pvName.Text = _pvCount.Text = _pvFacts.Text = "";
            _pvState.Text = Lang.T("В источнике нет файлов для предпросмотра.");
            return;
        }
        // The file count may have shrunk since the last request: an index of 7 with 3 files
        // becomes 2.
        _previewAt = Math.Clamp(_previewAt, 0, files.Count - 1);
        var file = files[_previewAt];
        _pvName.Text = Path.GetFileName(file);
        _pvCount.Text = $"{_previewAt + 1} / {files.Count}";
        _pvState.Text = Lang.T("Готовлю предпросмотр…");
        var folder = Path.Combine(Paths.Runtime, "preview");
        // The request number in each name keeps overlapping requests from writing over each
        // other's files.
        var beforeFile = Path.Combine(folder, $"before_{asked}.png");
        var afterFile = Path.Combine(folder, $"after_{asked}.png");
        var valuesFile = Path.Combine(folder, $"values_{asked}.json");
        try
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(valuesFile, ForDoor(_store.Of(page), node), new UTF8Encoding(false));
            var said = await Runner.Ask("preview", node.Id, file, valuesFile, beforeFile, afterFile);
            // An answer to an older request is dropped: a newer one is on its way.
            if (asked != _previewAsked) return;
            // Each answer line is parsed, and lines that are not events give null and are skipped.
            // The last "facts" event's text wins.
            _pvFacts.Text = said.Split('\n').Select(DoorEvent.Parse).LastOrDefault(item => item?.Event == "facts")?.Text ?? "";
            // Load throws when the door wrote no picture, and the catch below then shows the
            // failure. The using in Load closes the stream before the finally block deletes the
            // files.
            SetPictures(Load(beforeFile), Load(afterFile));
            _pvState.Text = "";
        }
        catch (Exception error)
        {
            // A failure of an outdated request is dropped too, so it cannot overwrite a newer
            // picture.
            if (asked != _previewAsked) return;
            SetPictures(null, null);
            _pvFacts.Text = "";
            _pvState.Text = Lang.F("Предпросмотр не удался: {0}", error.Message.Split('\n')[0]);
        }
        finally
        {
            // All three files are deleted whatever the outcome. A file the door never wrote is no
            // error for File.Delete, and an IOException is ignored.
            foreach (var item in new[] { beforeFile, afterFile, valuesFile })
                try { File.Delete(item); } catch (IOException) { }
        }
    }

    private static Bitmap? Load(string file)
    {
        using var stream = File.OpenRead(file);
        return new Bitmap(stream);
    }

    private void SetPictures(Bitmap? before, Bitmap? after)
    {
        // The card owns the bitmaps it holds, so the old pair is disposed before the new pair
        // takes its place.
        _previewBefore?.Dispose();
        _previewAfter?.Dispose();
        (_previewBefore, _previewAfter) = (before, after);
        ShowPicture();
    }

    private void ShowPicture()
    {
        foreach (var toggle in _pvModes) toggle.IsChecked = (string?)toggle.Tag == _previewMode;
        ((Image)_pvFrame.Child!).Source = _previewMode == "before" ? _previewBefore : _previewAfter;
    }
}
