/*
 * Main application window. The constructor loads the settings and applies language, theme, saved
 * size, fonts and pixel scaling before wiring any handlers. It subscribes to the runner's output
 * and finish events and sends window errors from Guard into the log. When Program.Walk is set, the
 * window is placed at OffScreen both before and after it opens. StartUp runs once the window has
 * opened, and a language change rebuilds the pages, sections, abilities and sheet in the new
 * language.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using VelteVan.Core;
using VelteVan.Views;
using Page = VelteVan.Core.Page;

namespace VelteVan;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loaded once in the constructor; SetLanguage writes the chosen language back and saves it.
    /// </summary>
    private readonly Settings _settings;
    private readonly Runner _runner = new();
    private ValueStore _store = new(null);
    /// <summary>
    /// Read by ShowAbilities and the report button; while null there are no ability badges and the
    /// report folder falls back to the default one.
    /// </summary>
    private Described? _told;
    private Section _section = null!;
    private Page _page = null!;
    private readonly Dictionary<string, string> _lastPage = new();

    private readonly System.Text.StringBuilder _logAll = new();
    private const int LogAllLimit = 16_000_000;
    private const int LogLimit = 5000;
    private const int PageLines = 100;
    private readonly List<int> _pageLines = [];
    private readonly List<int> _pageRuns = [];
    private readonly List<(Avalonia.Controls.Documents.Run Run, Hue Hue)> _logRuns = [];
    private int _logShown;
    private bool _scrollPosted;
    private readonly Ansi _ansi = new();
    private bool _wide;
    private string _source = "";
    private string _target = "";
    private PathHistory? _history;
    private bool _clearing;
    private DateTime _pathRefusedAt;
    private string _pathRefused = "";
    private MenuFlyout? _clearMenu;
    private const int ListedAtMost = 2000;

    private readonly Dictionary<string, PageView> _views = new();
    private PageView? _view;
    private bool _rebuildPosted;
    /// <summary>
    /// The preview frame width stays between these bounds and starts at FrameMost.
    /// </summary>
    private const double FrameLeast = 380;
    private const double FrameMost = 680;
    private const double SideWidth = 290;
    private const double FormLeast = 170;
    /// <summary>
    /// Preview refresh delay of 450 ms.
    /// </summary>
    private readonly DispatcherTimer _previewSoon = new() { Interval = TimeSpan.FromMilliseconds(450) };
    private int _previewAt;
    private int _previewAsked;
    private string _previewMode = "after";
    private bool _previewFolded;
    private double _frameWidth = FrameMost;
    private bool _sideBeside = true;
    private StackPanel _pvSide = null!;
    private Bitmap? _previewBefore;
    private Bitmap? _previewAfter;
    private Values? _previewValues;
    private TextBlock _pvName = null!;
    private TextBlock _pvCount = null!;
    private TextBlock _pvFacts = null!;
    private TextBlock _pvState = null!;
    private Grid _pvPictures = null!;
    private Border _pvFrame = null!;
    private readonly List<ToggleButton> _pvModes = new();
    private Button _pvFold = null!;
    private const double Between = 13;
    private static IBrush? _chequer;
    private string _resultReport = "";
    private string _resultFolder = "";
    private const int ResultRows = 300;
    private string _runName = "";
    private DateTime _started;
    /// <summary>
    /// Ticks once a second; Wire hooks each tick to ShowClock.
    /// </summary>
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
    private string _sheet = "";
    private Panel _into = null!;
    /// <summary>
    /// The thread count starts at 1; UsualThreads and MostThreads are fixed at 8 and 24.
    /// </summary>
    private const int MostThreads = 24;
    private const int UsualThreads = 8;
    private int _threads = 1;
    private static Action<object>? _callback;

    public MainWindow()
    {
        _settings = Settings.Load();
        Lang.Set(_settings.LanguageInUse);
        // сначала язык: окно его читает на старте, и был миг английского до перевода
        Application.Current?.RequestedThemeVariant = App.Variant(_settings.Look);
        InitializeComponent();
        // The saved size is used only when both sides reach the window minimums, so a zero width
        // or height left from a first run keeps the default size.
        if (_settings.Width >= MinWidth && _settings.Height >= MinHeight)
        {
            Width = _settings.Width;
            Height = _settings.Height;
        }
        // The class is set to false for every other look, so styles keyed on "vault" drop out when
        // the theme changes.
        Classes.Set("vault", _settings.Look == "vault");
        App.SetFonts(_settings.UiFont, _settings.LogFont);
        App.SetSizes(_settings.UiShift, _settings.LogSize);
        PixelGrid.Apply(RenderScaling);
        // The pixel grid is applied again whenever scaling changes, for example when the window
        // moves to a screen with different scaling.
        ScalingChanged += (_, _) => PixelGrid.Apply(RenderScaling);

        var ver = Paths.Version;
        Title = ver is null ? "VelteVan" : "VelteVan v" + ver;
        VersionText.Text = (ver is null ? "version unknown" : "v" + ver)
            + " • " + System.DateTime.Now.Year;

        _runner.Output += OnOutput;
        _runner.Finished += OnFinished;
        // Window errors go into the log as a line starting with "[GUI ERROR]", and the status bar
        // points the user to the logs.
        Guard.Told = m =>
        {
            AppendLines(new[] { "[GUI ERROR] " + m }, false);
            SetStatus("Ошибка окна записана в logs.");
        };

        // Handlers are attached after InitializeComponent because they use the named controls it
        // creates.
        Wire();
        WireThreads();
        WireIo();
        WireResult();
        WirePreview();
        RightZone.SizeChanged += (_, e) =>
            StateRight.Width = Math.Max(0, e.NewSize.Width);

        // заказан фон: окно выводится за край экрана без всплеска
        var offScreen = Program.Walk;
        if (offScreen)
        {
            // Kept out of the taskbar and not activated, and the manual startup location makes
            // Position take effect.
            ShowInTaskbar = false;
            ShowActivated = false;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Position = OffScreen;
        }

        MarkTheme();
        MarkLanguage();
        // The marks are set first so the tree is translated with the current state.
        Lang.Walk(this);
        Closing += OnClosing;
        Opened += async (_, _) =>
        {
            // показавшее окно переносит себя, — за край надо после показа
            if (offScreen)
                Position = OffScreen;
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
        // Does nothing when no page view is current.
        ActionReset.Click += (_, _) => { if (_view is { } v) ResetFields(v, v.ResetFields); };
        LogsButton.Click += (_, _) => OpenFolder(Paths.ProgramLogs);
        ReportButton.Click += (_, _) =>
        {
            var report = _told?.Paths.Report;
            // Uses the told report path when it is present and not empty, otherwise the report
            // folder under Paths.Root.
            OpenFolder(!string.IsNullOrEmpty(report) ? report : Path.Combine(Paths.Root, "report"));
        };
        ConfigButton.Click += (_, _) => OpenFolder(Paths.Config);
        _clock.Tick += (_, _) => ShowClock();
        SheetSettings.Click += (_, _) => ToggleSheet("settings");
        SheetAbout.Click += (_, _) => ToggleSheet("about");
        // Passing the open sheet's name to ToggleSheet closes it.
        SheetClose.Click += (_, _) => ToggleSheet(_sheet);
        // Escape закрывает открытый лист
        KeyDown += (_, e) =>
        {
            // Only reacts while a sheet is open, and marks the key as handled so nothing else acts
            // on it.
            if (e.Key == Key.Escape && _sheet.Length > 0)
            {
                ToggleSheet(_sheet);
                e.Handled = true;
            }
        };
    }

    private void MarkLanguage()
    {
        LangRu.IsChecked = Lang.Code == "ru";
        // Any code other than "ru" lights the English toggle, so exactly one toggle is always
        // checked.
        LangEn.IsChecked = Lang.Code != "ru";
    }

    private void SetLanguage(string code)
    {
        // Choosing the current language again rebuilds nothing; the toggles are only re-marked
        // below.
        if (Lang.Code != code)
        {
            Lang.Set(code);
            _settings.Lang = code;
            _settings.Save();
            // Order matters: cached pages are dropped before the service and sections are rebuilt,
            // so the new views are made in the new language. The whole tree is translated after
            // that.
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
        // The row is rebuilt from scratch on every call, so a language change does not leave
        // duplicate badges.
        MachineRow.Children.Clear();
        foreach (var a in _told?.Abilities ?? [])
        {
            var panel = new Border { Classes = { "spec" }, Child = new TextBlock { Text = a.Text } };
            // Abilities that are not Ok get the warn style, and each badge gets the automation id
            // "ability_" plus its id.
            panel.Classes.Set("warn", !a.Ok);
            AutomationProperties.SetAutomationId(panel, "ability_" + a.Id);
            ToolTip.SetTip(panel, a.Says);
            MachineRow.Children.Add(panel);
        }
        // The row is hidden when there are no abilities, and CentreWords runs after the row's
        // content has changed.
        MachineRow.IsVisible = MachineRow.Children.Count > 0;
        CentreWords();
    }
}
