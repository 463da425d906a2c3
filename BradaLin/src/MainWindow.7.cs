/*
 * The constructor loads the saved settings and sets the language before any text is built. It then
 * restores the theme, fonts, sizes and window size, subscribes to the runner's output and finish
 * events, and wires the controls. SetLanguage and SetTheme store the choice in the settings and
 * change the open window without a restart. ShowMachine fills a row of chips from SystemInfo
 * badges and quietly skips any that fail to load. It keeps the two drive chips in fields so that
 * ShowDrives can update them later. StartUp runs asynchronously once the window has opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BradaLin.Core;
using BradaLin.Views;

namespace BradaLin;

/// <summary>
/// Главное окно программы.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Настройки, загруженные при запуске и сохраняемые обратно при каждом изменении.
    /// </summary>
    private readonly BradaLin.Core.Settings _settings;

    /// <summary>
    /// Its Output and Finished events are subscribed in the constructor, before anything else can
    /// start a run.
    /// </summary>
    private readonly BradaLin.Core.Runner _runner = new();

    private BradaLin.Core.ValueStore _store = new(null);

    private BradaLin.Core.Described _told;

    /// <summary>Раздел, открытый сейчас, и внутри него -- шаг.</summary>
    private BradaLin.Core.Section _section;
    private BradaLin.Core.Page _page;
    private readonly Dictionary<string, string> _lastPage = new();
    /// <summary>
    /// An empty string means no target folder is chosen, and ShowDrives then hides the target drive
    /// chip.
    /// </summary>
    private string _target = "";
    private string _source = "";

    /// <summary>Значки системного диска и диска целевой папки.</summary>
    private Border _systemDrive = new(), _targetDrive = new();

    private readonly StringBuilder _logAll = new();

    private const int LogAllLimit = 16_000_000;
    private const int LogLimit = 5000;
    private const int PageLines = 100;

    private readonly List<int> _pageLines = new();

    private readonly List<int> _pageRuns = new();
    private readonly List<(Run Run, BradaLin.Core.Hue Hue)> _logRuns = new();
    private int _logShown;
    private bool _scrollPosted;

    private readonly BradaLin.Core.Ansi _ansi = new();
    private bool _wide;

    private readonly Dictionary<string, PageView> _views = new();
    private PageView _view;
    private bool _rebuildPosted;

    private double _builtIn;

    private string _runName = "";
    private DateTime _started;
    /// <summary>
    /// Its Tick event is hooked up in Wire, so the clock text is refreshed once a second while the
    /// timer runs.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    private BradaLin.Core.DoorEvent _finish;
    private bool _stopAsked;
    private bool _stopAgain;
    private bool _asking;
    private DispatcherTimer _killTimer;
    private DispatcherTimer _againTimer;
    private const int StopWaitSeconds = 60;

    private bool _standing;
    private bool _commandRun;
    private bool _commandSaid;
    private bool _commandOver;
    private string _activity = "";

    private bool _closeAfterRun;
    private bool _closeAsking;
    private string _sheet = "";
    private Panel _into;

    private BradaLin.Core.TerminalMemory _commands = new();
    private readonly Queue<(string Title, string Command)> _queued = new();
    private int _recall = -1;
    private string _typed = "";

    private const string TerminalOperation = "terminal_command";

    public MainWindow()
    {
        // This must come first, because every later step reads language, look, size and font
        // values from these settings.
        _settings = BradaLin.Core.Settings.Load();
        // Язык надо знать до того, как построится хоть одна строка.
        BradaLin.Core.Lang.Set(_settings.LanguageInUse);
        // Application.Current can be null, so the theme variant is set only when an application
        // object exists.
        var app = Application.Current;
        if (app != null) app.RequestedThemeVariant = App.Variant(_settings.Look);
        InitializeComponent();
        if (_settings.Width >= MinWidth && _settings.Height >= MinHeight)
        {
            // Размер окна из прошлого сеанса; размеры ниже минимума не восстанавливаются.
            Width = _settings.Width;
            Height = _settings.Height;
        }
        // The "vault" class is toggled on the window itself, so styles can tell the vault look
        // apart from the other dark ones.
        Classes.Set("vault", _settings.Look == "vault");
        App.SetFonts(_settings.UiFont, _settings.LogFont);
        App.SetSizes(_settings.UiShift, _settings.LogSize);
        PixelGrid.Apply(RenderScaling);
        // На разных мониторах одно окно бывает в разном масштабе.
        ScalingChanged += (_, _) => PixelGrid.Apply(RenderScaling);
        PixelGrid.Field(TargetBox); PixelGrid.Field(SourceBox); PixelGrid.Field(PageSearchBox);
        // With no known version the title is plain "BradaLin". With version 2.1 the title becomes
        // "BradaLin v2.1" and the footer reads "v2.1 • " followed by the current year.
        var release = BradaLin.Core.Paths.Version;
        Title = release == null ? "BradaLin" : $"BradaLin v{release}";
        VersionText.Text = $"{(release == null ? "version unknown" : $"v{release}")} • {DateTime.Now.Year}";

        _runner.Output += OnOutput;
        _runner.Finished += OnFinished;
        // GUI errors reported through Guard go into the log as a "[GUI ERROR]" line, and a notice
        // is shown in the status bar.
        Guard.Told = message =>
        {
            AppendLines([$"[GUI ERROR] {message}"], false);
            SetStatus("Ошибка окна записана в logs.");
        };

        // Wire and the other setup steps run before Lang.Walk, so the text they create is already
        // present when the window is walked for translation.
        Wire();
        WireTerminal();
        MarkTheme();
        MarkLanguage();
        ShowMachine();
        Lang.Walk(this);

        Closing += OnClosing;
        // StartUp is awaited inside the Opened handler, so it begins only after the window has
        // been shown.
        Opened += async (_, _) => await StartUp();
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
        ActionReset.Click += (_, _) =>
        {
            // The current view is copied first; if no page view is open, Reset does nothing.
            var view = _view;
            if (view != null) ResetFields(view, view.ResetFields);
        };
        LogsButton.Click += (_, _) => OpenFolder(BradaLin.Core.Paths.ProgramLogs);
        OpenTargetButton.Click += (_, _) => OpenFolder(_target);
        PickTargetButton.Click += async (_, _) => await PickTarget();
        TargetBox.LostFocus += (_, _) => TakeTarget();
        // Enter commits the typed target, then moves focus to Shell so the text box stops editing.
        TargetBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                TakeTarget();
                Shell.Focus();
            }
        };
        PageSearchBox.TextChanged += (_, _) =>
        {
            var view = _view;
            // The search text reaches the form only when the open page has Filter set; on other
            // pages, typing in the box changes nothing.
            if (view != null && view.Page != null && view.Page.Filter)
                view.Form.PageQuery = PageSearchBox.Text ?? "";
        };
        OpenSourceButton.Click += (_, _) => OpenSource();
        PickSourceButton.Click += async (_, _) => await PickSource();
        SourceBox.LostFocus += (_, _) => TakeSource();
        SourceBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                TakeSource();
                Shell.Focus();
            }
        };
        _clock.Tick += (_, _) => ShowClock();
        SheetSettings.Click += (_, _) => ToggleSheet("settings");
        SheetAbout.Click += (_, _) => ToggleSheet("about");
        // The close button toggles whichever sheet is open, so the same call that opened it closes
        // it.
        SheetClose.Click += (_, _) => ToggleSheet(_sheet);
        KeyDown += (_, e) =>
        {
            // Escape acts only while a sheet is open (_sheet is not empty), and it is marked
            // handled so other handlers do not get the key.
            if (e.Key != Key.Escape || _sheet.Length == 0) return;
            ToggleSheet(_sheet);
            e.Handled = true;
        };
    }

    // Галочка показывает язык, который сейчас в силе.
    private void MarkLanguage()
    {
        LangRu.IsChecked = Lang.Code == "ru";
        // Any code other than "ru" is shown as English being in force.
        LangEn.IsChecked = Lang.Code != "ru";
    }

    /// <summary>
    /// Язык меняется прямо в работающей программе, без её перезапуска: после смены заново строятся
    /// сведения о компьютере, разделы, надписи и открытый лист.
    /// </summary>
    private void SetLanguage(string code)
    {
        // Choosing the language already in force skips the rebuild, but MarkLanguage still runs so
        // the check marks are put back.
        if (Lang.Code != code)
        {
            Lang.Set(code);
            _settings.Lang = code;
            // The choice is saved before the window is rebuilt, so it is kept even if a rebuild
            // step fails.
            _settings.Save();
            ShowMachine();
            // Pages are forgotten before the service and sections are built again, and Lang.Walk
            // and FillSheet follow, all in the new language.
            ForgetPages();
            BuildService();
            BuildSections();
            Lang.Walk(this);
            FillSheet();
        }
        MarkLanguage();
    }

    /// <summary>
    /// Тема сохраняется в настройки, как и язык, и применяется сразу, без перезапуска.
    /// </summary>
    private void SetTheme(string look)
    {
        _settings.Look = look;
        _settings.Save();
        var app = Application.Current;
        if (app != null) app.RequestedThemeVariant = App.Variant(look);
        Classes.Set("vault", look == "vault");
        MarkTheme();
        // Recolour is posted at Background priority instead of being called at once, so it runs
        // after this handler returns and the new theme variant has been requested.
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
        // The theme button itself is unchecked after every mark, whichever theme is set.
        ThemeButton.IsChecked = false;
    }

    private void ShowMachine()
    {
        // The row is cleared first because ShowMachine also runs again after a language change.
        MachineRow.Children.Clear();
        bool ru = Lang.Code == "ru";
        // If any system query throws, the rest of that block is skipped silently; the drive chips
        // and rights chip are still added below.
        try
        {
            MachineRow.Children.Add(Spec(BradaLin.Core.SystemInfo.Windows(ru)));
            MachineRow.Children.Add(Spec(BradaLin.Core.SystemInfo.Machine(ru)));
            MachineRow.Children.Add(Spec(BradaLin.Core.SystemInfo.Processor(ru)));
            foreach (var graphics in BradaLin.Core.SystemInfo.VideoCards(ru)) MachineRow.Children.Add(Spec(graphics));
            MachineRow.Children.Add(Spec(BradaLin.Core.SystemInfo.Memory(ru)));
        }
        catch { }
        // The fields are reassigned to the new chips, so later ShowDrives calls update the chips
        // that are actually in the row.
        MachineRow.Children.Add(_systemDrive = Spec(null));
        MachineRow.Children.Add(_targetDrive = Spec(null));
        try
        {
            // Права идут последними; без прав администратора щелчок по значку перезапускает программу с ними.
            var rights = BradaLin.Core.SystemInfo.Rights(ru);
            if (rights != null)
            {
                var spec = Spec(rights);
                // Only a process without elevation gets the hand cursor and the click that
                // restarts it elevated.
                if (!BradaLin.Core.SystemInfo.Elevated)
                {
                    spec.Cursor = new Cursor(StandardCursorType.Hand);
                    spec.PointerPressed += (_, _) => RestartElevated();
                }
                MachineRow.Children.Add(spec);
            }
        }
        catch { }
        ShowDrives();
    }

    private static Border Spec(BradaLin.Core.Badge badge)
    {
        // Every chip starts hidden, and Tell makes it visible only when a badge is given.
        var chip = new Border { Classes = { "spec" }, Child = new TextBlock(), IsVisible = false };
        Tell(chip, badge);
        return chip;
    }

    private static void Tell(Border spec, BradaLin.Core.Badge badge)
    {
        // Без значка колодка скрыта.
        spec.IsVisible = badge != null;
        if (badge == null) return;
        ((TextBlock)spec.Child!).Text = badge.Text;
        spec.Classes.Set("warn", badge.Warn);
        ToolTip.SetTip(spec, badge.Tip);
    }

    private void ShowDrives()
    {
        bool ru = Lang.Code == "ru";
        string system = BradaLin.Core.SystemInfo.SystemDrive;
        Tell(_systemDrive, BradaLin.Core.SystemInfo.Drive(system, ru, false));
        string drive = "";
        // An empty target gives an empty root, and an exception from GetPathRoot is swallowed,
        // also leaving it empty.
        try { drive = _target.Length > 0 ? Path.GetPathRoot(_target) ?? "" : ""; }
        catch { }
        // For example, if the system drive is "C:\", a target "D:\Games" gives root "D:\" and the
        // chip is shown; "c:\Work" matches the system drive ignoring case and is hidden; a network
        // path starting with two backslashes is hidden too.
        bool choose = drive.Length > 0 && !drive.StartsWith("\\\\")
                      && !string.Equals(drive, system, StringComparison.OrdinalIgnoreCase);
        Tell(_targetDrive, choose ? BradaLin.Core.SystemInfo.Drive(drive, ru, true) : null);
        CentreWords();
    }

    /// <summary>По границе текущей культуры: на тюркских системах &quot;i&quot; превращается в &quot;İ&quot;.</summary>
    private static string Upper(string text) => text.ToUpper(System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Статус переводит свой текст сам.
    /// </summary>
    private void SetStatus(string text)
    {
        StatusText.Text = Lang.T(text);
    }
}
