/*
 * Asks the door to describe itself at start-up and builds the screen from the answer kept in
 * _told. The service and folder buttons, the section and page toggles, and each page's run buttons
 * all come from it. Showing a section shows its remembered page. Showing a page takes its PageView
 * from _views, building one on first use with values from _store, and redraws the action bar and
 * preview. When the door fails, _told is null and a note replaces the sections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Threading;
using VelteVan.Core;
using VelteVan.Views;
using Page = VelteVan.Core.Page;

namespace VelteVan;

// What the door describes becomes the screen: service buttons, sections, pages and their actions.
public partial class MainWindow
{
    /// <summary>
    /// The order matters. ForgetPages drops views tied to the old store before the sections are
    /// rebuilt, because ShowPage opens each page's values in the new _store.
    /// </summary>
    private async Task StartUp()
    {
        SetStatus("Дверь описывает операции…");
        try
        {
            // Ask throws on a non-zero exit code, with what the door wrote to stderr as the
            // message.
            _told = Described.Parse(await Runner.Ask("describe"));
            SetStatus("Готово.");
        }
        catch (Exception error)
        {
            // Без двери окно остаётся рабочим: настройки, журнал, маршрут.
            _told = null;
            // The full message goes to the log; the status line gets only its first line.
            AppendLines(["[GUI ERROR] " + Lang.F("Дверь не ответила: {0}", error.Message)], false);
            SetStatus(Lang.F("Дверь не ответила: {0}", error.Message.Split('\n')[0].Trim()));
        }
        // With no answer from the door, the store is made from null.
        _store = new ValueStore(_told?.Layout.Shared);
        ForgetPages();
        BuildService();
        BuildSections();
        ShowAbilities();
        ShowRoute();
        if (Program.Walk) await WalkAll();
    }

    private void BuildService()
    {
        ServiceRow.Children.Clear();
        // With no door answer, the list is empty.
        foreach (var node in _told?.Layout.Service ?? [])
        {
            var button = new Button { Content = node.Name, Classes = { "small" }, Margin = new Thickness(0, 0, 4, 0), Name = "service_" + node.Id };
            if (node.Tip.Length > 0) ToolTip.SetTip(button, node.Tip);
            button.Click += (_, _) => RunNode(node);
            ServiceRow.Children.Add(button);
        }
        FolderTools.Children.Clear();
        foreach (var node in _told?.Layout.Folders ?? [])
        {
            // A folder button falls back to the "folder" icon, and its tip falls back to the
            // node's name.
            var button = Tool(node.Icon.Length > 0 ? node.Icon : "folder", node.Tip.Length > 0 ? node.Tip : node.Name, () => RunNode(node));
            button.Margin = new Thickness(4, 0, 0, 0);
            button.Name = "folder_" + node.Id;
            FolderTools.Children.Add(button);
        }
    }

    private void BuildSections()
    {
        SectionRow.Children.Clear();
        var sections = _told?.Layout.Sections ?? [];
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Spacing = 6 };
        foreach (var section in sections)
        {
            // Tag holds the section id, which ShowSection compares to mark the checked toggle.
            var toggle = new ToggleButton { Content = section.Name, Classes = { "switch" }, Tag = section.Id, Name = "section_" + section.Id, HorizontalContentAlignment = HorizontalAlignment.Center };
            if (section.Line.Length > 0) ToolTip.SetTip(toggle, section.Line);
            toggle.Click += (_, _) => ShowSection(section);
            row.Children.Add(toggle);
        }
        SectionRow.Children.Add(row);
        // The widths are evened out only after every toggle is in the row.
        CentreWords();
        // After a rebuild, the section shown before is found again by id; otherwise the first
        // section is shown.
        var again = sections.FirstOrDefault(section => section.Id == _section?.Id) ?? sections.FirstOrDefault();
        if (again is not null)
        {
            ShowSection(again);
            return;
        }
        // Reached only when there are no sections: the page row, bars and host are emptied and a
        // note is shown instead.
        PageRow.Children.Clear();
        ActionBar.IsVisible = PreviewCard.IsVisible = false;
        PageHost.Children.Clear();
        CardsNote.Text = Lang.T(_told is null ? "Дверь не ответила: разделов нет." : "Дверь не описала ни одного раздела.");
        CardsNote.IsVisible = true;
    }

    private void ShowSection(Section section)
    {
        _section = section;
        // A click has already flipped the clicked toggle. Setting every toggle here makes a second
        // click on the current section leave it checked.
        foreach (var toggle in SectionToggles) toggle.IsChecked = (string?)toggle.Tag == section.Id;
        PageRow.Children.Clear();
        foreach (var page in section.Pages)
        {
            var toggle = new ToggleButton { Content = page.Name, Classes = { "switch" }, Tag = page.Id, Name = "page_" + page.Id, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
            if (page.Line.Length > 0) ToolTip.SetTip(toggle, page.Line);
            toggle.Click += (_, _) => ShowPage(page);
            PageRow.Children.Add(toggle);
        }
        // Each section comes back to the page it showed last.
        var last = _lastPage.GetValueOrDefault(section.Id);
        // An unknown or absent last page falls back to the first. A section with no pages shows
        // nothing new.
        var shown = section.Pages.FirstOrDefault(page => page.Id == last) ?? section.Pages.FirstOrDefault();
        if (shown is not null) ShowPage(shown);
    }

    private IEnumerable<ToggleButton> SectionToggles
        => SectionRow.Children.OfType<StackPanel>().SelectMany(row => row.Children.OfType<ToggleButton>());

    private void ShowPage(Page page)
    {
        _page = page;
        // Remembered per section id, so ShowSection can return to this page.
        if (page.Section is { } section) _lastPage[section.Id] = page.Id;
        foreach (var toggle in PageRow.Children.OfType<ToggleButton>()) toggle.IsChecked = (string?)toggle.Tag == page.Id;
        var key = ValueStore.KeyOf(page);
        // Each view is built once per key and reused, so switching back does not rebuild its
        // controls.
        if (!_views.TryGetValue(key, out var view)) _views[key] = view = new PageView(page, _store.Open(page));
        _view = view;
        PageHost.Children.Clear();
        PageHost.Children.Add(view);
        CardsNote.Text = page.Line;
        // The page's line shows as a note only on a page with no operations.
        CardsNote.IsVisible = page.Operations.Count == 0;
        ActionBar.IsVisible = true;
        ActionTitle.Text = page.Name;
        ActionButtons.Children.Clear();
        // Only nodes marked Runs get a button; Primary and Dangerous switch the "primary" and
        // "burn" classes.
        foreach (var node in page.Operations.Where(node => node.Runs))
        {
            var button = new Button { Content = node.Name, Classes = { "small" }, Margin = new Thickness(4, 0, 0, 0), Name = "run_" + node.Id };
            button.Classes.Set("primary", node.Primary);
            button.Classes.Set("burn", node.Dangerous);
            // The tip prefers the block name over the node's own tip.
            ToolTip.SetTip(button, node.BlockName.Length > 0 ? node.BlockName : node.Tip);
            button.Click += (_, _) => RunNode(node);
            ActionButtons.Children.Add(button);
        }
        ShowPreview();
    }

    private void ForgetPages()
    {
        _views.Clear();
        _view = null;
        PageHost.Children.Clear();
    }

    private void ResetFields(PageView view, IEnumerable<Field> fields)
    {
        // The values are reset in the store for the page, not in the view.
        _store.Of(view.Page).Reset(fields);
        SetStatus("Поля страницы возвращены к умолчаниям.");
    }

    /// <summary>The section buttons take one width, the widest one's, so the row stays even.</summary>
    private void CentreWords()
    {
        var toggles = SectionToggles.ToList();
        foreach (var toggle in toggles)
        {
            toggle.MinWidth = 0;
            // MinWidth is cleared before measuring so the last even width does not inflate the
            // result. Widths 80, 120 and 95 all become 120.
            toggle.Measure(Size.Infinity);
        }
        var widest = toggles.Count == 0 ? 0 : toggles.Max(toggle => toggle.DesiredSize.Width);
        foreach (var toggle in toggles) toggle.MinWidth = widest;
    }

    /// <summary>After a change of fonts or sizes: pages are built again, the shown one now.</summary>
    private void OutdateAll()
    {
        // Only the shown page is rebuilt now; the others are built again when next shown.
        _views.Clear();
        if (_told is not null && _page is not null) ShowPage(_page);
        Recolour();
    }

    /// <summary>--walk: every section, page and sheet is shown once and translated, then the window closes.</summary>
    private async Task WalkAll()
    {
        foreach (var section in _told?.Layout.Sections ?? [])
        {
            ShowSection(section);
            foreach (var page in section.Pages)
            {
                ShowPage(page);
                // Background priority runs the walk after the higher-priority dispatcher work
                // queued by ShowPage.
                await Dispatcher.UIThread.InvokeAsync(() => Lang.Walk(this), DispatcherPriority.Background);
            }
        }
        foreach (var sheet in new[] { "settings", "about" })
        {
            ToggleSheet(sheet);
            await Dispatcher.UIThread.InvokeAsync(() => Lang.Walk(this), DispatcherPriority.Background);
        }
        ToggleSheet(_sheet);
        Close();
    }
}
