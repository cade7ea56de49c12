/*
 * Resolves where a run reads from and writes to, from the two path boxes, the pickers, a dropped
 * file and the history flyout. An empty box stands for the default folder from _told or under
 * Paths.Root. Typed paths are stored in shown form, relative to Paths.Root when inside it.
 * TakePath accepts or refuses each new path and keeps any refusal in _pathRefused. ShowRoute
 * leaves the boxes alone while a refusal is pending, and RouteRefusal repeats it when a run is
 * asked for. Accepted paths go to _settings, which is saved, and to _history. The folder actions
 * (listing, moving the result into the source, clearing) work on the resolved paths. A move and a
 * clear cannot overlap: each sets _clearing and refuses to start while it is set.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using VelteVan.Core;

namespace VelteVan;

// The route card: where a run takes its files from and where it puts the result.
public partial class MainWindow
{
    /// <summary>
    /// The door's input path is used when it is non-empty. Otherwise, or while _told is null, the
    /// default is "input" under Paths.Root.
    /// </summary>
    private string DefaultSource => _told?.Paths.Input is { Length: > 0 } input ? input : Path.Combine(Paths.Root, "input");
    private string DefaultTarget => _told?.Paths.Output is { Length: > 0 } output ? output : Path.Combine(Paths.Root, "output");

    /// <summary>An empty box means the default folder.</summary>
    private string SourcePath => _source.Length == 0 ? DefaultSource : Full(_source);
    /// <summary>
    /// As with the source, a relative typed path resolves against Paths.Root and not against the
    /// working folder.
    /// </summary>
    private string TargetPath => _target.Length == 0 ? DefaultTarget : Full(_target);

    /// <summary>A path typed relative to the program folder is taken from there.</summary>
    internal static string Full(string path) => Path.GetFullPath(path, Paths.Root);

    /// <summary>A path inside the program folder is shown relative to it.</summary>
    internal static string Shown(string path)
    {
        var full = Full(path);
        var relative = Path.GetRelativePath(Paths.Root, full);
        // The full path is kept when the relative form is "." (the root itself), starts with ".."
        // (outside the root) or is rooted (another drive). With a root of /app, /app/in/x shows as
        // "in/x" and /data stays /data.
        return relative == "." || relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative) ? full : relative;
    }

    private void WireIo()
    {
        // Settings hold the shown form, or an empty string for a default folder.
        _source = _settings.SourceFolder;
        _target = _settings.TargetFolder;
        _history = PathHistory.Load(PathHistory.FilePath);
        // One pair of handlers serves both boxes, and the flag tells TakePath which path it sets.
        foreach (var (box, source) in new[] { (SourceBox, true), (TargetBox, false) })
        {
            box.KeyDown += (_, e) =>
            {
                // Enter commits the path, and so does losing focus. A second commit of unchanged
                // text returns early in TakePath.
                if (e.Key != Key.Enter) return;
                TakePath(source, box.Text ?? "");
                e.Handled = true;
            };
            box.LostFocus += (_, _) => TakePath(source, box.Text ?? "");
        }
        PickSourceButton.Click += async (_, _) => await PickFolder(true);
        PickTargetButton.Click += async (_, _) => await PickFolder(false);
        PickFileButton.Click += async (_, _) => await PickFile();
        SourceHistoryButton.Click += (_, _) => ShowHistory(SourceHistoryButton, true);
        TargetHistoryButton.Click += (_, _) => ShowHistory(TargetHistoryButton, false);
        // An empty box pins the shown default path, so the history never holds an empty entry.
        SourcePinButton.Click += (_, _) => Pin(true, _source.Length == 0 ? Shown(SourcePath) : _source);
        TargetPinButton.Click += (_, _) => Pin(false, _target.Length == 0 ? Shown(TargetPath) : _target);
        OpenSourceButton.Click += (_, _) => OpenFolder(SourcePath);
        OpenTargetButton.Click += (_, _) => OpenFolder(TargetPath);
        ResetRouteButton.Click += (_, _) => ResetRoute();
        ListButton.Click += (_, _) => ListSource();
        ToSourceButton.Click += async (_, _) => await ToSource();
        _clearMenu = new MenuFlyout();
        // The numbers are bit flags tested in ClearFolders: 3 is 1 | 2, both folders.
        foreach (var (title, which) in new[] { ("Источник", 1), ("Назначение", 2), ("Источник и назначение", 3) })
        {
            var item = new MenuItem { Header = title };
            item.Click += async (_, _) => await ClearFolders(which);
            _clearMenu.Items.Add(item);
        }
        ClearFoldersButton.Flyout = _clearMenu;
        // A folder or file dropped anywhere on the window becomes the source, as if typed.
        DragDrop.SetAllowDrop(this, true);
        // Only the first dropped item with a local path counts. A dropped file makes a single-file
        // source.
        AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            if (e.DataTransfer.TryGetFiles()?.Select(item => item.TryGetLocalPath()).FirstOrDefault(path => path is not null) is { } path)
                TakePath(true, path);
        });
        ShowRoute();
    }

    private void ShowRoute()
    {
        // While a refusal is pending, the boxes keep the refused text for correction instead of
        // snapping back to the accepted paths.
        if (_pathRefused.Length > 0) return;
        SourceBox.Text = _source;
        TargetBox.Text = _target;
        SourceBox.PlaceholderText = Shown(DefaultSource);
        TargetBox.PlaceholderText = Shown(DefaultTarget);
    }

    /// <summary>
    /// A refused path stays in its box and the refusal is repeated when a run is asked for.
    /// </summary>
    private void TakePath(bool source, string text)
    {
        text = text.Trim();
        // Unchanged text is skipped only when nothing is refused. With a refusal pending, the text
        // is checked again, and acceptance clears the refusal.
        if (text == (source ? _source : _target) && _pathRefused.Length == 0) return;
        // An empty box checks the default folder.
        var full = text.Length == 0 ? (source ? DefaultSource : DefaultTarget) : Full(text);
        // A source is refused only when typed and missing, so an empty box with a missing default
        // passes here and RouteRefusal catches it later. A target need not exist. It is refused
        // when it equals the current source once trailing separators are trimmed, and the
        // comparison is case-sensitive.
        string? refused = source
            ? text.Length > 0 && !Path.Exists(full) ? Lang.F("Источник не найден: {0}", text) : null
            : string.Equals(full.TrimEnd('/', '\\'), SourcePath.TrimEnd('/', '\\'), StringComparison.Ordinal)
                ? Lang.F("Назначение совпадает с источником: {0}", text) : null;
        if (refused is not null)
        {
            _pathRefused = refused;
            _pathRefusedAt = DateTime.Now;
            SetStatus(refused);
            return;
        }
        _pathRefused = "";
        // An accepted empty box stays empty, so the default keeps following _told.
        var shown = text.Length == 0 ? "" : Shown(full);
        // The field and the setting change together before the save, so a restart keeps the
        // accepted path.
        if (source) _source = _settings.SourceFolder = shown;
        else _target = _settings.TargetFolder = shown;
        _settings.Save();
        if (shown.Length > 0) _history?.Add(source ? "source" : "target", shown);
        ShowRoute();
        // The status shows the resolved path, which for an empty box is the default.
        SetStatus(Lang.F(source ? "Источник: {0}" : "Назначение: {0}", source ? SourcePath : TargetPath));
        // Only the source feeds the preview, so a new target does not redraw it.
        if (source) ShowPreview();
    }

    private string? RouteRefusal(Node node)
    {
        if (_pathRefused.Length > 0) return _pathRefused;
        // A pending refusal wins. Otherwise a page with Source set needs the source to exist now,
        // since it may have vanished after it was accepted.
        if (node.Page is { Source: true } && !Path.Exists(SourcePath)) return Lang.F("Источник не найден: {0}", SourcePath);
        return null;
    }

    private async Task PickFolder(bool source)
    {
        var title = Lang.T(source ? "Папка-источник" : "Папка назначения");
        // The dialog starts at the current path, and a null result means it was cancelled.
        if (await PathDialogs.OpenFolder(StorageProvider, title, source ? SourcePath : TargetPath) is { } picked)
            TakePath(source, picked);
    }

    private async Task PickFile()
    {
        var formats = _page?.Formats ?? [];
        // The picker starts in the source folder, or in the folder above a single-file or missing
        // source, and in Paths.Root when there is no folder above.
        var start = await StorageProvider.TryGetFolderFromPathAsync(Directory.Exists(SourcePath) ? SourcePath : Path.GetDirectoryName(SourcePath) ?? Paths.Root);
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Lang.T("Один файл как источник"),
            AllowMultiple = false,
            SuggestedStartLocation = start,
            FileTypeFilter = formats.Count == 0 ? null :
                [new FilePickerFileType(string.Join(", ", formats)) { Patterns = formats.Select(format => "*." + format.TrimStart('.')).ToList() }],
        });
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path) TakePath(true, path);
    }

    private void Pin(bool source, string path)
    {
        var kind = source ? "source" : "target";
        _history?.TogglePin(kind, path);
        // The pin state is read after the toggle, so the message tells the new state.
        SetStatus(Lang.F(_history?.IsPinned(kind, path) == true ? "Закреплено: {0}" : "Закрепление снято: {0}", path));
    }

    /// <summary>The box's earlier paths, pinned first: take, pin or remove each.</summary>
    private void ShowHistory(Control anchor, bool source)
    {
        var kind = source ? "source" : "target";
        var list = new StackPanel { Spacing = 2, MinWidth = 360 };
        var flyout = new Flyout { Content = list, Placement = PlacementMode.BottomEdgeAlignedRight };
        var entries = _history?.List(kind) ?? [];
        // The flyout is rebuilt on every opening. Pin and remove hide it and open a new one, so
        // the list shows the change at once.
        if (entries.Count == 0) list.Children.Add(new TextBlock { Text = "История пуста.", Classes = { "note" } });
        foreach (var entry in entries)
        {
            var take = new Button { Content = entry.Path, Classes = { "crumb" }, HorizontalAlignment = HorizontalAlignment.Stretch };
            take.Click += (_, _) => { flyout.Hide(); TakePath(source, entry.Path); };
            var pin = Tool("pin", entry.Pinned ? "Снять закрепление." : "Закрепить.", () => { Pin(source, entry.Path); flyout.Hide(); ShowHistory(anchor, source); });
            ((Control)pin.Content!).Opacity = entry.Pinned ? 1 : 0.35;
            var remove = Tool("x", "Убрать из списка.", () => { _history?.Remove(kind, entry.Path); flyout.Hide(); ShowHistory(anchor, source); });
            var row = new DockPanel();
            DockPanel.SetDock(remove, Dock.Right);
            DockPanel.SetDock(pin, Dock.Right);
            row.Children.Add(remove);
            row.Children.Add(pin);
            row.Children.Add(take);
            list.Children.Add(row);
        }
        Lang.Walk(list);
        flyout.ShowAt(anchor);
    }

    private void ResetRoute()
    {
        _pathRefused = "";
        // Both paths return to their defaults, the saved settings and the history are reset, and
        // any refusal is dropped.
        _source = _target = _settings.SourceFolder = _settings.TargetFolder = "";
        _settings.Save();
        _history?.Reset();
        ShowRoute();
        SetStatus("Пути возвращены к папкам программы.");
        ShowPreview();
    }

    private void ListSource()
    {
        var source = SourcePath;
        // A single-file source lists just that file.
        if (File.Exists(source))
        {
            AppendLines([source], false);
            return;
        }
        if (!Directory.Exists(source))
        {
            Refuse(Lang.F("Источник не найден: {0}", source));
            return;
        }
        // The walk goes into subfolders. One more name than ListedAtMost is taken, which tells
        // whether more exist without listing them all: with a limit of 200, a 201st name prints
        // "and more" after 200 names.
        var files = Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(source, file)).Order(StringComparer.Ordinal).Take(ListedAtMost + 1).ToList();
        AppendLines(["===== " + Lang.F("Источник: {0}", source)], false);
        AppendLines(files.Take(ListedAtMost), false);
        AppendLines([files.Count > ListedAtMost ? Lang.F("… и ещё файлы: показаны первые {0}.", ListedAtMost) : Lang.F("Файлов: {0}", files.Count)], false);
    }

    /// <summary>The result becomes the next source: the source's contents to the trash, the target's into it.</summary>
    private async Task ToSource()
    {
        var (source, target) = (SourcePath, TargetPath);
        // A move or clear still running counts as a refusal too, with the same message.
        if (_clearing || !Directory.Exists(source) || !Directory.Exists(target))
        {
            Refuse(Lang.F("Нужны обе папки: {0} и {1}", source, target));
            return;
        }
        if (!await Ask(Lang.F("Очистить источник {0} (в Корзину) и перенести в него содержимое назначения {1}?", source, target))) return;
        _clearing = true;
        try
        {
            // The move runs off the UI thread. _clearing stays set until it ends, even when it
            // fails.
            await Task.Run(() => MoveToSource(source, target));
            SetStatus(Lang.F("Результат перенесён в источник: {0}", source));
            ShowPreview();
        }
        catch (Exception error)
        {
            Refuse(Lang.F("Перенос не удался: {0}", error.Message));
        }
        finally
        {
            _clearing = false;
        }
    }

    internal static void MoveToSource(string source, string target)
    {
        // The source is emptied first, so the moved names do not meet the old ones. A failure
        // midway leaves the source emptied and the target only partly moved.
        Trash.Empty(source);
        foreach (var file in Directory.EnumerateFiles(target)) File.Move(file, Path.Combine(source, Path.GetFileName(file)));
        foreach (var dir in Directory.EnumerateDirectories(target)) Trash.Move(dir, Path.Combine(source, Path.GetFileName(dir)));
    }

    /// <summary>1 the source, 2 the target, 3 both: their contents go to the trash, the folders stay.</summary>
    private async Task ClearFolders(int which)
    {
        // The flags pick the folders, and folders that do not exist drop out: which = 3 with only
        // the target present clears just the target.
        var folders = new[] { (1, SourcePath), (2, TargetPath) }.Where(item => (which & item.Item1) != 0)
            .Select(item => item.Item2).Where(Directory.Exists).ToList();
        if (_clearing || folders.Count == 0)
        {
            Refuse("Очищать нечего: папки нет.");
            return;
        }
        if (!await Ask(Lang.F("Удалить в Корзину содержимое: {0}? Сами папки останутся.", string.Join(", ", folders)))) return;
        _clearing = true;
        try
        {
            // The folders are emptied one after another on a background thread.
            await Task.Run(() => folders.ForEach(Trash.Empty));
            SetStatus(Lang.F("Очищено: {0}", string.Join(", ", folders)));
            ShowPreview();
        }
        catch (Exception error)
        {
            Refuse(Lang.F("Очистка не удалась: {0}", error.Message));
        }
        finally
        {
            _clearing = false;
        }
    }
}
