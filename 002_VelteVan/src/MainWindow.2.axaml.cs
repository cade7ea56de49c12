using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using VelteVan.Core;
using VelteVan.Views;

namespace VelteVan;

public partial class MainWindow : Window
{
    private readonly Settings _settings;
    private readonly Runner _runner = new();
    private ValueStore _store = new(null);
    private Described? _told;
    private Section? _section;
    private Page? _page;

    // The last filled-in form of each command, by its name — each command remembers its own numbers
    private readonly Dictionary<string, string> _lastPage = new();

    // The command's whole output, kept so it can be copied in full
    private readonly StringBuilder _logAll = new();
    private const int LogAllLimit = 16_000_000;
    private const int LogLimit = 5000;

    // Lines kept "together" for searching: every page (PageLines) holds the first index in the whole log of its lines,
    // so a page boundary never splits a line that the filter is to find. The first line of a page is counted exactly.
    private const int PageLines = 100;
    private readonly List<int> _pageLines = new();

    // Runs of the log page-by-page: for each saved char its Run and its color (for recolouring after a theme change)
    private readonly List<int> _pageRuns = new();
    private readonly List<(Run Run, Hue Hue)> _logRuns = new();
    private int _logShown;
    private bool _scrollPosted;
    private readonly Ansi _ansi = new();
    private bool _wide;

    private string _source = "";
    private string _target = "";

    private PathHistory? _history;
    private bool _clearing;
    // The GUI only RECORDS the typed path (it never throws the user out of the field). In the main
    // window RunGuard REFUSES a refused path — it does not repair or replace it — so the refused text
    // is remembered here: OK / Run / Examine / Refresh walk through Store/Persist → RunGuard and get
    // that refusal back.
    private DateTime _pathRefusedAt;
    private string _pathRefused = "";

    private MenuFlyout? _clearMenu;

    // How many of a location's former folders its flyout offers
    private const int ListedAtMost = 2000;

    // Each command has its own page, built once and kept: so the fields typed into it are still there on the next switch
    private readonly Dictionary<string, PageView> _views = new();
    private PageView? _view;
    private bool _rebuildPosted;

    private const double FrameLeast = 380;
    private const double FrameMost = 680;

    private const double SideWidth = 290;
    private const double FormLeast = 170;

    private readonly DispatcherTimer _previewSoon = new() { Interval = TimeSpan.FromMilliseconds(450) };
    private int _previewAt;
    private int _previewAsked;

    // Which picture is shown: the main window starts on the result
    private string _previewMode = "after";

    private bool _previewFolded;

    // The row's current width — held still from pass to pass, so a smaller one does not start the whole walk again
    private double _frameWidth = FrameMost;
    private bool _sideBeside = true;

    private StackPanel? _pvSide;
    private Bitmap? _previewBefore;
    private Bitmap? _previewAfter;
    private Values? _previewValues;
    private TextBlock? _pvName;
    private TextBlock? _pvCount;
    private TextBlock? _pvFacts;
    private TextBlock? _pvState;
    private Grid? _pvPictures;
    private Border? _pvFrame;
    private readonly List<ToggleButton> _pvModes = new();
    private Button? _pvFold;
    private const double Between = 13;
    private static IBrush? _chequer;

    private string _resultReport = "";
    private string _resultFolder = "";
    private const int ResultRows = 300;

    private string _runName = "";

    // Moment the run started
    private DateTime _started;

    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    private DoorEvent? _finish;
    private bool _stopAsked;
    private bool _stopAgain;
    private bool _asking;

    private DispatcherTimer? _killTimer;
    private DispatcherTimer? _againTimer;
    private const int StopWaitSeconds = 60;
    private string _activity = "";
    private bool _closeAfterRun;
    private bool _closeAsking;

    // Only one sheet is open at once; there is no overlay and no dim.
    // The command page is not a sheet and never pauses.
    private string _sheet = "";
    private Panel? _into;

    private const int MostThreads = 24;
    private const int UsualThreads = 8;
    private int _threads = 1;

    public MainWindow()
    {
        // Settings load first: the language, theme, fonts and window size below all come from
        // them, and the theme and language must be in place before InitializeComponent builds the
        // controls.
        _settings = Settings.Load();
        Lang.Set(_settings.LanguageInUse);
        var app = Application.Current;
        if (app != null)
            app.RequestedThemeVariant = App.Variant(_settings.Look);
        InitializeComponent();
        // A saved size smaller than the window's minimum is ignored and the layout default kept,
        // so a corrupt or shrunken settings file cannot open an unusable window.
        if (_settings.Width >= MinWidth && _settings.Height >= MinHeight)
        {
            Width = _settings.Width;
            Height = _settings.Height;
        }
        Classes.Set("vault", _settings.Look == "vault");
        App.SetFonts(_settings.UiFont, _settings.LogFont);
        App.SetSizes(_settings.UiShift, _settings.LogSize);
        // Pixel snapping follows the monitor's scale, so it is reapplied whenever the window moves
        // to a screen with different scaling.
        PixelGrid.Apply(RenderScaling);
        ScalingChanged += (_, _) => PixelGrid.Apply(RenderScaling);

        var version = Paths.Version;
        Title = version == null ? "VelteVan" : "VelteVan v" + version;
        VersionText.Text = (version == null ? "version unknown" : "v" + version) + " • " + DateTime.Now.Year;

        _runner.Output += OnOutput;
        _runner.Finished += OnFinished;
        // Window errors go into the same log the user watches, marked so they stand apart from the
        // tool's own output.
        Guard.Told = message =>
        {
            AppendLines(new[] { "[GUI ERROR] " + message }, false);
            SetStatus("Ошибка окна записана в logs.");
        };

        Wire();
        WireThreads();
        WireIo();
        WireResult();
        WirePreview();
        // The status strip on the right is kept exactly as wide as its zone; Math.Max guards
        // against a negative width during layout.
        RightZone.SizeChanged += (_, e) => StateRight.Width = Math.Max(0, e.NewSize.Width);

        var offScreen = Program.Walk;
        // For a walk the window stays out of the taskbar, takes no focus and is placed off screen.
        if (offScreen)
        {
            ShowInTaskbar = false;
            ShowActivated = false;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Position = OffScreen;
        }
        MarkTheme();
        MarkLanguage();
        // Lang.Walk runs after the language and theme marks are set so every labelled control in
        // the tree gets its text in the chosen language.
        Lang.Walk(this);
        Closing += OnClosing;
        Opened += async (_, _) =>
        {
            // Position is set again once opened, since the platform may move the window on first
            // show.
            if (offScreen) Position = OffScreen;
            await StartUp();
        };
    }

    private void Wire()
    {
        LangRu.Click += (_, _) => SetLanguage("ru");
        LangEn.Click += (_, _) => SetLanguage("en");
        ThemeVault.Click += (_, _) => SetTheme("vault");
        ThemeDark.Click += (_, _) => SetTheme("dark");
        ThemeCode.Click += (_, _) => SetTheme("codedark");
        ThemeLight.Click += (_, _) => SetTheme("light");

        StopButton.Click += (_, _) => StopRun();
        CopyLogButton.Click += (_, _) => CopyLog();
        ClearLogButton.Click += (_, _) => ClearLog();
        WideLogButton.Click += (_, _) => ToggleWide();
        // Reset puts the current form back to its defaults — the source and target stay, since
        // they are what the run takes from and writes to rather than settings of the form
        ActionReset.Click += (_, _) => { var v = _view; if (v != null) ResetFields(v, v.ResetFields); };
        LogsButton.Click += (_, _) => OpenFolder(Paths.ProgramLogs);
        ReportButton.Click += (_, _) =>
        {
            // The tool's own report folder — the event names it as a full path, so it is what opens
            var path = _told?.Paths.Report;
            // With no tool event yet, or an empty report path, the default report folder under the
            // program root opens instead.
            OpenFolder(path is { Length: > 0 } ? path : Path.Combine(Paths.Root, "report"));
        };
        ConfigButton.Click += (_, _) => OpenFolder(Paths.Config);

        _clock.Tick += (_, _) => ShowClock();

        // Each sheet-entry button is a toggle — clicked once it opens its own area, clicked again it goes
        // back. Only one sheet ever is open. The command page is below the sheets and is not interrupted.
        SheetSettings.Click += (_, _) => ToggleSheet("settings");
        SheetAbout.Click += (_, _) => ToggleSheet("about");
        // Closing passes the open sheet's own name, which ToggleSheet treats as a second click and
        // so goes back.
        SheetClose.Click += (_, _) => ToggleSheet(_sheet);

        KeyDown += (_, e) =>
        {
            // Escape is consumed only while a sheet is open; otherwise it passes on to the focused
            // control.
            if (e.Key != Key.Escape || _sheet.Length == 0) return;
            ToggleSheet(_sheet);
            e.Handled = true;
        };
    }

    private void MarkLanguage()
    {
        LangRu.IsChecked = Lang.Code == "ru";
        // Any code other than "ru" shows English checked, so exactly one of the two is ever
        // checked.
        LangEn.IsChecked = Lang.Code != "ru";
    }

    private void SetLanguage(string code)
    {
        // Choosing the language already in use skips the rebuild and only refreshes the checks.
        if (Lang.Code != code)
        {
            Lang.Set(code);
            _settings.Lang = code;
            _settings.Save();
            // Pages are forgotten before rebuilding because each built page keeps the labels of
            // the old language; the forms are built again on next show.
            ForgetPages();
            BuildService();
            BuildSections();
            ShowAbilities();
            Lang.Walk(this);
            FillSheet();
        }
        MarkLanguage();
    }

    private void ShowAbilities()
    {
        MachineRow.Children.Clear();
        // Before any tool event there are no abilities, and the row is then hidden rather than
        // shown empty.
        foreach (var a in _told?.Abilities ?? new List<Ability>())
        {
            var card = new Border { Classes = { "spec" }, Child = new TextBlock { Text = a.Text } };
            // A failed ability keeps its card but is marked "warn", so the user sees what the
            // machine lacks.
            card.Classes.Set("warn", !a.Ok);
            // The id-based automation name lets tests find a card regardless of the display
            // language.
            AutomationProperties.SetAutomationId(card, "ability_" + a.Id);
            ToolTip.SetTip(card, a.Says);
            MachineRow.Children.Add(card);
        }
        MachineRow.IsVisible = MachineRow.Children.Count > 0;
        CentreWords();
    }
}
