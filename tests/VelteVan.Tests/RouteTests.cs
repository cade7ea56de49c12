using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using VelteVan.Core;
using Xunit;

namespace VelteVan.Tests;

public class RouteTests
{
    [AvaloniaFact]
    public async Task TypedPathsAreShownRelativeKeptOrRefusedUntilMended()
    {
        TestApp.Fresh();
        var input = TestApp.Images(1);
        var window = await TestApp.Started();
        TestApp.Type(window.SourceBox, "/nowhere/at/all");
        Assert.Equal("Источник не найден: /nowhere/at/all", window.StatusText.Text);
        Assert.Equal("/nowhere/at/all", window.SourceBox.Text);
        window.Named<Button>("run_convert").Press();
        Assert.Equal("Источник не найден: /nowhere/at/all", window.StatusText.Text);
        Assert.False(window.StopButton.IsVisible);

        TestApp.Type(window.SourceBox, input);
        Assert.Equal("input", window.SourceBox.Text);
        TestApp.Type(window.TargetBox, "input");
        Assert.StartsWith("Назначение совпадает с источником", window.StatusText.Text);
        TestApp.Type(window.TargetBox, Path.GetTempPath());
        Assert.Equal("input", Settings.Load().SourceFolder);
        Assert.Equal(Path.GetFullPath(Path.GetTempPath()), Settings.Load().TargetFolder);
        window.Close();

        var again = await TestApp.Started();
        Assert.Equal("input", again.SourceBox.Text);
        again.ResetRouteButton.Press();
        Assert.Equal(("", ""), (again.SourceBox.Text, again.TargetBox.Text));
        Assert.Equal("input", again.SourceBox.PlaceholderText);
        again.Close();
    }

    [Fact]
    public void TheHistoryKeepsPinsFirstAndOutlivesTheWindow()
    {
        var file = Path.Combine(Path.GetTempPath(), "veltevan_history_" + Guid.NewGuid().ToString("N") + ".json");
        var history = PathHistory.Load(file);
        foreach (var path in new[] { "a", "b", "c", "a" }) history.Add("source", path);
        history.TogglePin("source", "c");
        history.Add("target", "t");
        history.Remove("source", "b");
        Assert.Equal(["c", "a"], history.List("source").Select(entry => entry.Path));
        for (var i = 0; i < PathHistory.Most + 3; i++) history.Add("source", "n" + i);
        Assert.Equal(PathHistory.Most + 1, history.List("source").Count);
        Assert.Equal("c", history.List("source")[0].Path);
        history.Reset();

        var loaded = PathHistory.Load(file);
        Assert.Equal(["c"], loaded.List("source").Select(entry => entry.Path));
        Assert.True(loaded.IsPinned("source", "c"));
        Assert.Empty(loaded.List("target"));
    }

    [Fact]
    public void ToSourceAndClearSendContentsToTheTrashAndKeepTheFolders()
    {
        var work = Directory.CreateTempSubdirectory("veltevan_route").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(work, "data"));
        var (source, target) = (Path.Combine(work, "source"), Path.Combine(work, "target"));
        Directory.CreateDirectory(Path.Combine(source, "old"));
        Directory.CreateDirectory(Path.Combine(target, "sub"));
        File.WriteAllText(Path.Combine(source, "a.png"), "old");
        File.WriteAllText(Path.Combine(target, "a.png"), "new");
        File.WriteAllText(Path.Combine(target, "sub", "b.png"), "new");

        MainWindow.MoveToSource(source, target);
        Assert.Equal("new", File.ReadAllText(Path.Combine(source, "a.png")));
        Assert.True(File.Exists(Path.Combine(source, "sub", "b.png")));
        Assert.False(Directory.Exists(Path.Combine(source, "old")));
        Assert.Empty(Directory.EnumerateFileSystemEntries(target));
        var trash = Path.Combine(work, "data", "Trash");
        Assert.Equal("old", File.ReadAllText(Path.Combine(trash, "files", "a.png")));
        Assert.Contains("Path=" + source + "/a.png", File.ReadAllText(Path.Combine(trash, "info", "a.png.trashinfo")));

        Trash.Empty(source);
        Assert.True(Directory.Exists(source));
        Assert.Empty(Directory.EnumerateFileSystemEntries(source));
        Assert.Equal("new", File.ReadAllText(Path.Combine(trash, "files", "a.png.2")));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
    }

    /// <summary>The preview card's texts: the count, the file name and the facts.</summary>
    private static string Facts(MainWindow window)
        => string.Join("|", window.PreviewCard.GetLogicalDescendants().OfType<TextBlock>().Select(text => text.Text));

    [AvaloniaFact]
    public async Task AFolderDroppedOnTheWindowBecomesTheSourceAndTextDoesNot()
    {
        TestApp.Fresh();
        TestApp.Images(1);
        var folder = Directory.CreateTempSubdirectory("veltevan_drop").FullName;
        File.Copy(Path.Combine(Paths.Root, "input", "pic00.png"), Path.Combine(folder, "a.png"));
        File.Copy(Path.Combine(Paths.Root, "input", "pic00.png"), Path.Combine(folder, "b.png"));
        var window = await TestApp.Started();
        await TestApp.Until(() => Facts(window).Contains("1 / 1"));
        void Drop(DataTransferItem item)
        {
            var data = new DataTransfer();
            data.Add(item);
            foreach (var type in new[] { RawDragEventType.DragEnter, RawDragEventType.Drop })
                window.DragDrop(new Point(300, 300), type, data, DragDropEffects.Copy, RawInputModifiers.None);
        }

        Drop(DataTransferItem.CreateText(Path.GetTempPath()));
        Assert.Equal("", window.SourceBox.Text);
        Drop(DataTransferItem.CreateFile((await window.StorageProvider.TryGetFolderFromPathAsync(folder))!));
        Assert.Equal(folder, window.SourceBox.Text);
        Assert.Equal("Источник: " + folder, window.StatusText.Text);
        await TestApp.Until(() => Facts(window).Contains("1 / 2") && Facts(window).Contains("a.png"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task ThePreviewFollowsAFieldChangeWithBothPictures()
    {
        TestApp.Fresh();
        TestApp.Images(2);
        var window = await TestApp.Started();
        var picture = window.PreviewCard.GetLogicalDescendants().OfType<Image>().Single();
        await TestApp.Until(() => picture.Source is Bitmap && Facts(window).Contains("pic00.png: 40x30"));
        Assert.Contains("1 / 2", Facts(window));
        window.Named<ComboBox>("field_format").SelectedIndex = 1;
        await TestApp.Until(() => Facts(window).Contains("pic00.jpg: 40x30"));
        var after = picture.Source;
        window.Named<ToggleButton>("preview_before").Press();
        Assert.NotSame(after, picture.Source);
        Assert.IsType<Bitmap>(picture.Source);

        window.Named<ToggleButton>("page_resize").Press();
        Assert.False(window.PreviewCard.IsVisible);
        window.Close();
    }
}
