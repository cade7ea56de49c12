using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using VelteVan.Core;
using VelteVan.Views;
using Xunit;

namespace VelteVan.Tests;

public class PageTests
{
    [AvaloniaFact]
    public async Task TheStartBuildsThePagesFromTheStandInsDescription()
    {
        TestApp.Fresh();
        var window = await TestApp.Started();
        Assert.Equal(["Изображения", "Проверки"], window.SectionRow.GetLogicalDescendants().OfType<ToggleButton>().Select(t => t.Content));
        Assert.Equal(["Конвертация", "Размер"], window.PageRow.Children.OfType<ToggleButton>().Select(t => t.Content));
        Assert.True(window.Named<Border>("node_convert").IsVisible);
        Assert.False(window.Named<Border>("node_convert_lossy").IsVisible);
        Assert.Contains("primary", window.Named<Button>("run_convert").Classes);
        Assert.Equal(2, window.MachineRow.Children.Count);
        Assert.DoesNotContain("warn", window.MachineRow.Children[0].Classes);
        Assert.Equal("Инструменты", window.Named<Button>("service_tools").Content);
        Assert.Single(window.FolderTools.Children);
        Assert.True(window.PreviewCard.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task PagesKeepTheirValuesShareSharedOnesResetAndRefuseABlockedRun()
    {
        TestApp.Fresh();
        var window = await TestApp.Started();
        window.Named<ComboBox>("field_format").SelectedIndex = 1;
        Assert.True(window.Named<Border>("node_convert_lossy").IsVisible);
        window.Named<DockPanel>("field_quality").Children.OfType<Slider>().Single().Value = 70;
        window.Named<ComboBox>("field_depth").SelectedIndex = 1;
        var view = (PageView)window.PageHost.Children[0];
        var convert = view.Page.Operations[0];

        window.Named<ToggleButton>("page_resize").Press();
        window.Named<CheckBox>("field_strip").IsChecked = false;
        window.Named<TextBox>("field_suffix").Text = "_half";
        window.Named<ToggleButton>("section_checks").Press();
        window.Named<ToggleButton>("page_compare").Press();
        window.Named<Button>("run_compare").Press();
        Assert.Contains("второй источник", window.StatusText.Text);
        window.Named<ToggleButton>("section_images").Press();
        Assert.Equal("_half", window.Named<TextBox>("field_suffix").Text);

        window.Named<ToggleButton>("page_convert").Press();
        Assert.False(window.Named<CheckBox>("field_strip").IsChecked);
        var values = JsonDocument.Parse(view.Values.ForDoor(convert)).RootElement;
        Assert.Equal("{\"format\":\"jpg\",\"depth\":8,\"background\":\"keep\",\"strip\":false}",
            JsonSerializer.Serialize(values));
        window.ActionReset.Press();
        Assert.Equal(0, window.Named<ComboBox>("field_format").SelectedIndex);
        Assert.False(window.Named<Border>("node_convert_lossy").IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheLanguageSwitchRenamesTheDoorsTextsAndKeepsTheValues()
    {
        TestApp.Fresh();
        var window = await TestApp.Started();
        window.Named<ToggleButton>("page_resize").Press();
        window.Named<TextBox>("field_suffix").Text = "_typed";
        window.LangEn.Press();
        Assert.Equal(["Convert", "Resize"], window.PageRow.Children.OfType<ToggleButton>().Select(t => t.Content));
        Assert.Equal("_typed", window.Named<TextBox>("field_suffix").Text);
        Assert.Equal("Resize", window.ActionTitle.Text);
        window.LangRu.Press();
        Assert.Equal("Размер", window.ActionTitle.Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task WithoutTheDoorTheWindowOpensAndSaysWhy()
    {
        TestApp.Fresh();
        var away = Paths.Door + ".away";
        File.Move(Paths.Door, away);
        try
        {
            var window = await TestApp.Started();
            Assert.StartsWith("Дверь не ответила:", window.StatusText.Text);
            Assert.True(window.CardsNote.IsVisible);
            Assert.False(window.MachineRow.IsVisible);
            window.Close();
        }
        finally
        {
            File.Move(away, Paths.Door);
        }
    }

    private const string Description = """
        {"layout": {"shared": ["strip"], "sections": [{"id": "s", "pages": [
          {"id": "a", "operations": [
            {"id": "host", "runs": true, "fields": [
              {"id": "strip", "kind": "checkbox"},
              {"id": "n", "kind": "number", "default": 5},
              {"id": "pick", "kind": "select", "options": [{"key": "one", "value": 1}, {"key": "two"}]},
              {"id": "tags", "kind": "checkboxes", "min_selected": 2, "default": ["x"]}]},
            {"id": "box", "beside": "host", "parameters": {"visible_when": {"pick": ["two"], "strip": true}}}]},
          {"id": "b", "operations": [{"id": "other", "fields": [{"id": "strip", "kind": "checkbox"}]}]}]}]}}
        """;

    [Fact]
    public void ValuesShareDefaultTypeAndValidateAsTheDescriptionSays()
    {
        var told = Described.Parse(Description);
        var (a, b) = (told.Layout.Sections[0].Pages[0], told.Layout.Sections[0].Pages[1]);
        var store = new ValueStore(told.Layout.Shared);
        var (host, box) = (a.Operations[0], a.Operations[1]);
        var (onA, onB) = (store.Open(a), store.Open(b));
        Assert.Equal(("false", "5", "one", "x"), (onA.Get("strip"), onA.Get("n"), onA.Get("pick"), onA.Get("tags")));
        Assert.Equal("{\"strip\":false,\"n\":5,\"pick\":1,\"tags\":[\"x\"]}", Compact(onA.ForDoor(host)));

        onB.Set(b.Operations[0].Fields[0], "true");
        Assert.True(onA.IsOn(host.Fields[0]));
        onA.Set(host.Fields[1], "2.5");
        onA.Set(host.Fields[2], "two");
        onA.Set(host.Fields[3], "x\ny");
        Assert.Equal("{\"strip\":true,\"n\":2.5,\"pick\":\"two\",\"tags\":[\"x\",\"y\"]}", Compact(onA.ForDoor(host)));
        Assert.Equal(["strip=true", "n=2.5", "pick=two", "tags=x,y"], onA.ChangedOf(host).Select(p => p.Key + "=" + p.Value));
        Assert.True(PageView.Matches(box, onA));
        Assert.Null(onA.TooFew(host, _ => true));

        onA.Set(host.Fields[3], "y");
        Assert.Same(host.Fields[3], onA.TooFew(host, _ => true));
        Assert.Null(onA.TooFew(host, _ => false));
        onA.Set(host.Fields[2], "one");
        Assert.False(PageView.Matches(box, onA));
        onA.Reset(host.Fields);
        Assert.Empty(onA.ChangedOf(host));
        Assert.False(onB.IsOn(b.Operations[0].Fields[0]));
    }

    private static string Compact(string json) => JsonSerializer.Serialize(JsonDocument.Parse(json).RootElement);
}
