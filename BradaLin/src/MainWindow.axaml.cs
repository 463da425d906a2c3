/*
 * Builds and runs the main window. The constructor loads saved settings and applies language,
 * theme, window size, fonts and pixel snapping before it subscribes to the runner's output and
 * finish events and wires every control. Language and theme changes are saved at once and then
 * rebuild the parts of the window that depend on them. The machine row holds badges for the
 * system, then two hidden drive specs that ShowDrives fills in, then an optional rights spec.
 * Clicking the rights spec restarts the program elevated when it is not already elevated.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using BradaLin.Core;
using BradaLin.Views;

namespace BradaLin;

// The whole window. It restores the last settings, hosts the command page
// group, the two work sheets, the shell box and the work log, starts and
// stops the command, and remembers fields per page between visits.
public partial class MainWindow : Window
{
    private const int LogAllLimit = 16000000;
    private const int LogLimit = 5000;
    private const int PageLines = 100;
    private const string TerminalOperation = "terminal_command";

    private readonly Settings _settings;
    private readonly Runner _runner = new Runner();
    private readonly Dictionary<string, string> _lastPage = new Dictionary<string, string>();
    private ValueStore _store = new ValueStore(null);
    private Described? _told;
    private string _target = "";
    private string _source = "";
    private Section? _section;
    private Page? _page;
    /// <summary>
    /// Each starts as an empty placeholder so it is never null, and ShowMachine replaces both with
    /// the specs it actually adds to the row.
    /// </summary>
    private Border _systemDrive = new Border();
    private Border _targetDrive = new Border();
    private bool? _compactNav;
    private readonly System.Text.StringBuilder _logAll = new System.Text.StringBuilder();
    private readonly List<int> _pageLines = new List<int>();
    private readonly List<int> _pageRuns = new List<int>();
    private readonly List<(Run Run, Hue Hue)> _logRuns = new List<(Run Run, Hue Hue)>();
    private int _logShown;
    private bool _scrollPosted;
    private readonly Ansi _ansi = new Ansi();
    private bool _wide;
    /// <summary>
    /// Keys are compared ignoring case, so a package name found in any casing reaches the same
    /// entry.
    /// </summary>
    private Dictionary<string, Door.PackageState> _packageInventory =
        new Dictionary<string, Door.PackageState>(StringComparer.OrdinalIgnoreCase);
    private DateTime _packageChecked = DateTime.MinValue;
    private bool _readingPackages;
    private bool _loadedPackageCache;
    private bool _readPackagesAgain;
    private Values? _packageRunValues;
    private readonly Dictionary<string, PageView> _views = new Dictionary<string, PageView>();
    private PageView? _view;
    private bool _rebuildPosted;
    private double _builtIn;
    private string _runName = "";
    private DateTime _started;
    /// <summary>
    /// Ticks once a second; Wire hooks each tick to ShowClock.
    /// </summary>
    private readonly DispatcherTimer _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
    private DoorEvent? _finish;
    private bool _stopAsked;
    private bool _stopAgain;
    private bool _asking;
    private DispatcherTimer? _killTimer;
    private DispatcherTimer? _againTimer;
    private const int StopWaitSeconds = 60;
    private bool _standing;
    private bool _commandRun;
    private bool _commandSaid;
    private bool _commandOver;
    private string _activity = "";
    private bool _closeAfterRun;
    private bool _closeAsking;
    private string _sheet = "";
    private Panel? _into;

    private TerminalMemory _commands = new TerminalMemory();
    private readonly Queue<(string Shell, string Command)> _queued = new Queue<(string Shell, string Command)>();
    private int _recall = -1;
    private string _typed = "";

    public MainWindow()
    {
        // Settings are loaded and language and theme applied before InitializeComponent creates
        // the controls.
        _settings = Settings.Load();
        Lang.Set(_settings.LanguageInUse);
        Application? app = Application.Current;
        if (app != null) app.RequestedThemeVariant = App.Variant(_settings.Look);

        InitializeComponent();
        // The saved size is used only when both sides reach the window minimum. A saved 0 by 0
        // keeps the size from the markup. FitToScreen then runs either way.
        if (_settings.Width >= MinWidth && _settings.Height >= MinHeight)
        {
            Width = _settings.Width;
            Height = _settings.Height;
        }
        FitToScreen();
        SizeChanged += delegate { UpdateRail(); };
        Classes.Set("vault", _settings.Look == "vault");
        App.SetFonts(_settings.UiFont, _settings.LogFont);
        App.SetSizes(_settings.UiShift, _settings.LogSize);
        PixelGrid.Apply(RenderScaling);
        // Pixel snapping is applied again whenever the render scaling changes, such as when the
        // window moves to a screen with another scale.
        ScalingChanged += delegate { PixelGrid.Apply(RenderScaling); };
        PixelGrid.Field(TargetBox);
        PixelGrid.Field(SourceBox);
        PixelGrid.Field(PageSearchBox);

        string? versionText = Paths.Version;
        // With a known version the title reads "BradaLin v" plus that version, and the footer
        // shows "v" plus the version, a bullet and the current year. Without one, the title is
        // just "BradaLin" and the footer says "version unknown".
        Title = versionText == null ? "BradaLin" : "BradaLin v" + versionText;
        VersionText.Text = (versionText == null ? "version unknown" : "v" + versionText)
            + " • " + DateTime.Now.Year;
        _runner.Output += OnOutput;
        _runner.Finished += OnFinished;
        // Errors caught by Guard are written into the work log with a "[GUI ERROR]" prefix, and
        // the status line reports them.
        Guard.Told = delegate(string message)
        {
            AppendLines(new[] { "[GUI ERROR] " + message }, false);
            SetStatus("Ошибка окна записана в logs.");
        };
        Wire();
        WireTerminal();
        UpdateRail();
        MarkTheme();
        MarkLanguage();
        ShowMachine();
        Lang.Walk(this);
        Closing += OnClosing;
        // StartUp runs only after the window has opened, and it is awaited inside the handler.
        Opened += async delegate { await StartUp(); };
    }

    /// <summary>
    /// Attaches every button, box and key handler once. The constructor calls it.
    /// </summary>
    private void Wire()
    {
        RailToggle.Click += delegate
        {
            // The compact rail choice is flipped, shown and saved in that order, so the saved
            // value always matches what is on screen.
            _settings.CompactNavigation = !_settings.CompactNavigation;
            UpdateRail();
            _settings.Save();
        };
        LangRu.Click += delegate { SetLanguage("ru"); };
        LangEn.Click += delegate { SetLanguage("en"); };
        ThemeVault.Click += delegate { SetTheme("vault"); };
        ThemeDark.Click += delegate { SetTheme("dark"); };
        ThemeCode.Click += delegate { SetTheme("codedark"); };
        ThemeLight.Click += delegate { SetTheme("light"); };
        StopButton.Click += delegate { StopRun(); };
        CopyLogButton.Click += delegate { CopyLog(); };
        ClearLogButton.Click += delegate { ClearLog(); };
        WideLogButton.Click += delegate { ToggleWide(); };
        ActionReset.Click += delegate
        {
            PageView? view = _view;
            // Reset does nothing while no page view is shown.
            if (view != null) ResetFields(view, view.ResetFields);
        };
        LogsButton.Click += delegate { OpenFolder(Paths.ProgramLogs); };
        OpenTargetButton.Click += delegate { OpenFolder(_target); };
        PickTargetButton.Click += async delegate { await PickTarget(); };
        TargetBox.LostFocus += delegate { TakeTarget(); };
        TargetBox.KeyDown += delegate(object? sender, KeyEventArgs e)
        {
            // Enter commits the target just as losing focus does, then moves the focus to the
            // shell box.
            if (e.Key == Key.Enter)
            {
                TakeTarget();
                Shell.Focus();
            }
        };
        PageSearchBox.TextChanged += delegate
        {
            PageView? view = _view;
            if (view == null) return;
            Page? page = view.Page;
            // Search text reaches the form only when the current page allows filtering. On other
            // pages the typing is ignored.
            if (page != null && page.Filter) view.Form.PageQuery = PageSearchBox.Text ?? "";
        };
        OpenSourceButton.Click += delegate { OpenSource(); };
        PickSourceButton.Click += async delegate { await PickSource(); };
        SourceBox.LostFocus += delegate { TakeSource(); };
        SourceBox.KeyDown += delegate(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                TakeSource();
                Shell.Focus();
            }
        };
        _clock.Tick += delegate { ShowClock(); };
        SheetSettings.Click += delegate { ToggleSheet("settings"); };
        SheetAbout.Click += delegate { ToggleSheet("about"); };
        // The close button passes the name of the open sheet to ToggleSheet.
        SheetClose.Click += delegate { ToggleSheet(_sheet); };
        KeyDown += delegate(object? sender, KeyEventArgs e)
        {
            // Escape is handled only while a sheet is open (a non-empty _sheet). It is then marked
            // handled so no other handler sees it.
            if (e.Key != Key.Escape || _sheet.Length == 0) return;
            ToggleSheet(_sheet);
            e.Handled = true;
        };
    }

    private void MarkLanguage()
    {
        LangRu.IsChecked = Lang.Code == "ru";
        // Exactly one box ends up checked. Any code other than "ru" counts as English.
        LangEn.IsChecked = Lang.Code != "ru";
    }

    private void SetLanguage(string code)
    {
        // The rebuild runs only on a real change, and Lang.Set comes first so the rebuilt pages,
        // sections and sheet use the new language.
        if (Lang.Code != code)
        {
            Lang.Set(code);
            _settings.Lang = code;
            _settings.Save();
            ShowMachine();
            ForgetPages();
            BuildService();
            BuildSections();
            Lang.Walk(this);
            FillSheet();
        }
        // Runs even when the language did not change, so clicking the active button checks it
        // again.
        MarkLanguage();
    }

    /// <summary>
    /// Unlike SetLanguage, this always saves and refreshes, even when the same look is chosen
    /// again.
    /// </summary>
    private void SetTheme(string look)
    {
        _settings.Look = look;
        _settings.Save();
        Application? app = Application.Current;
        if (app != null) app.RequestedThemeVariant = App.Variant(look);
        Classes.Set("vault", look == "vault");
        MarkTheme();
        // Recolour is queued at background priority, so it runs only after this handler has
        // returned.
        Dispatcher.UIThread.Post(Recolour, DispatcherPriority.Background);
        OutdateAll(false);
        FillSheet();
    }

    private void MarkTheme()
    {
        ThemeVault.IsChecked = _settings.Look == "vault";
        ThemeDark.IsChecked = _settings.Look == "dark";
        ThemeCode.IsChecked = _settings.Look == "codedark";
        ThemeLight.IsChecked = _settings.Look == "light";
        // The theme toggle button is left unchecked after each marking.
        ThemeButton.IsChecked = false;
    }

    private void ShowMachine()
    {
        MachineRow.Children.Clear();
        bool ru = Lang.Code == "ru";
        // One try block covers all of these badges. If Processor throws, for example, the video
        // cards and memory are skipped, but the drive and rights specs below are still added.
        try
        {
            AddBadge(SystemInfo.Windows(ru));
            AddBadge(SystemInfo.Machine(ru));
            AddBadge(SystemInfo.Processor(ru));
            foreach (Badge card in SystemInfo.VideoCards(ru)) AddBadge(card);
            AddBadge(SystemInfo.Memory(ru));
        }
        catch
        {
        }
        // Both drive specs start hidden. ShowDrives at the end fills them through the fields
        // assigned here.
        MachineRow.Children.Add(_systemDrive = Spec(null));
        MachineRow.Children.Add(_targetDrive = Spec(null));
        try
        {
            Badge? rights = SystemInfo.Rights(ru);
            if (rights != null)
            {
                Border spec = Spec(rights);
                // The spec becomes clickable only without elevation. Pressing it calls
                // RestartElevated.
                if (!SystemInfo.Elevated)
                {
                    spec.Cursor = new Cursor(StandardCursorType.Hand);
                    spec.PointerPressed += delegate { RestartElevated(); };
                }
                MachineRow.Children.Add(spec);
            }
        }
        catch
        {
        }
        ShowDrives();
    }

    /// <summary>
    /// Makes a hidden spec with a TextBlock child. Tell then shows it only when a badge is given.
    /// </summary>
    private static Border Spec(Badge? badge)
    {
        Border spec = new Border();
        spec.Classes.Add("spec");
        spec.Child = new TextBlock();
        spec.IsVisible = false;
        Tell(spec, badge);
        return spec;
    }

    private static void Tell(Border spec, Badge? badge)
    {
        // A null badge only hides the spec and leaves its old text, class and tip in place. The
        // cast below depends on the TextBlock child that Spec puts in.
        spec.IsVisible = badge != null;
        if (badge == null) return;
        ((TextBlock)spec.Child!).Text = badge.Text;
        spec.Classes.Set("warn", badge.Warn);
        ToolTip.SetTip(spec, badge.Tip);
    }
}
