/*
 * Builds parts of the main window's settings and about sheets and wires the terminal command box.
 * Font rows and size steppers write through caller-supplied setters, and then FontsChanged saves
 * the settings, applies the fonts and rebuilds the sheet. The default download folder is resolved
 * from the stored kind, with fallbacks. A submitted command is recorded in `_commands`. If an
 * operation is running or a question is pending, the command is held in `_queued`, and NextCommand
 * starts queued commands one at a time. Otherwise StartCommand passes it straight to Begin as a
 * JSON payload for the terminal operation.
 */
using BradaLin.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Styling;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using BradaLin.Views;
using System.Text.Json.Nodes;
using Thickness = Avalonia.Thickness;

namespace BradaLin;

public partial class MainWindow : Window {
  private static readonly string[] WindowFonts = [
    "JetBrains Mono", "Inter", "Segoe UI", "Segoe UI Variable Text", "Arial",
    "Tahoma", "Verdana", "Calibri", "Cascadia Mono", "Consolas"
  ];
  private static readonly string[] TerminalFonts = [
    "JetBrains Mono", "Cascadia Mono", "Cascadia Code", "Consolas",
    "Lucida Console", "Courier New"
  ];

  /// <summary>
  /// Hands the window's RenderScaling to PixelGrid once the window is open, when the scaling
  /// reflects the screen it is shown on.
  /// </summary>
  private void OnOpened(object? a, EventArgs b) =>
      PixelGrid.Apply(RenderScaling);

  /// <summary>
  /// Writes the message to the output with a "[GUI ERROR]" prefix and shows a fixed status line.
  /// </summary>
  private void CatchOperationError(string message) {
    AppendLines(new[] { "[GUI ERROR] " + message }, false);
    SetStatus("Ошибка окна записана в logs.");
  }

  /// <summary>
  /// This is an async void event handler, so an exception thrown by StartUp is raised on the
  /// dispatcher rather than returned to a caller.
  /// </summary>
  private async void OnOpenedStart(object? a, EventArgs b) => await StartUp();

  /// <summary>
  /// A null badge adds nothing, so the machine row gets no empty cell.
  /// </summary>
  private void AddSpec(Badge? badge) {
    if (badge != null) MachineRow.Children.Add(Spec(badge));
  }

  /// <summary>
  /// Builds one row with a toggle chip for each family, followed by a −/value/+ stepper. The size
  /// parameter is captured by both button handlers, so they share one running value. For example,
  /// with size 12 and min 8, four minus clicks give 11, 10, 9 and 8, and further clicks stay at 8.
  /// </summary>
  private void FontRow(IEnumerable<string> families, string chosen,
                       Action<string> setFamily, double size, double min,
                       double max, Action<double> setSize) {
    // An empty choice falls back to JetBrains Mono, so that chip shows as checked.
    if (chosen.Length == 0) chosen = "JetBrains Mono";
    var row = Chips();
    foreach (var family in families) {
      var item = new ToggleButton {
          Content = family,
          Classes = { "switch" },
          FontFamily = App.Family(family),
          IsChecked = string.Equals(family, chosen,
                                     StringComparison.OrdinalIgnoreCase)
      };
      // The click does not uncheck the other chips itself. It only stores the family and calls
      // FontsChanged, which rebuilds the sheet.
      item.Click += (_, _) => {
        setFamily(family);
        FontsChanged();
      };
      row.Children.Add(item);
    }
    var minus = new Button {
        Content = "−",
        Classes = { "small" },
        Padding = new Thickness(10, 0)
    };
    var value = new TextBlock {
        Text = size.ToString("0.#", CultureInfo.InvariantCulture),
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        MinWidth = 34,
        TextAlignment = TextAlignment.Center
    };
    var plus = new Button {
        Content = "+",
        Classes = { "small" },
        Padding = new Thickness(10, 0)
    };
    minus.Click += (_, _) => {
      // Clamped at min, and the new value is pushed to the label, the setter and FontsChanged in
      // that order.
      size = Math.Max(min, size - 1);
      value.Text = size.ToString("0.#", CultureInfo.InvariantCulture);
      setSize(size);
      FontsChanged();
    };
    plus.Click += (_, _) => {
      size = Math.Min(max, size + 1);
      value.Text = size.ToString("0.#", CultureInfo.InvariantCulture);
      setSize(size);
      FontsChanged();
    };
    row.Children.Add(new StackPanel {
      Orientation = Avalonia.Layout.Orientation.Horizontal,
      Margin = new Thickness(12, 0, 0, 0),
      Children = { minus, value, plus }
    });
    Add(row);
  }

  /// <summary>
  /// Saves first so the new fonts persist, then applies them to the running app, then redraws the
  /// sheet.
  /// </summary>
  private void FontsChanged() {
    _settings.Save();
    ApplyFonts();
    FillSheet();
  }

  /// <summary>
  /// Pushes both families and both sizes to App before OutdateAll and CentreWords run.
  /// </summary>
  private void ApplyFonts() {
    App.SetFonts(_settings.UiFont, _settings.LogFont);
    App.SetSizes(_settings.UiShift, _settings.LogSize);
    OutdateAll(false);
    CentreWords();
  }

  /// <summary>
  /// "output" is used only once `_told` is loaded, and "own" only with a non-empty folder. Any
  /// other case falls to the system Downloads folder. For example, Target "own" with TargetFolder
  /// "" resolves to Paths.SystemDownloads.
  /// </summary>
  private string DefaultTarget() {
    return _settings.Target switch {
      "output" when _told != null => _told.Paths.Output,
      "own" when _settings.TargetFolder.Length > 0 => _settings.TargetFolder,
      _ => Paths.SystemDownloads
    };
  }

  /// <summary>
  /// Keeps the full path in `_target` while the box shows only the shortened form.
  /// </summary>
  private void ApplyDefaultTarget() {
    _target = DefaultTarget();
    TargetBox.Text = Paths.Short(_target);
    ShowDrives();
  }

  private void SetDefaultTarget(string kind, string folder) {
    _settings.Target = kind;
    _settings.TargetFolder = folder;
    _settings.Save();
    ApplyDefaultTarget();
    FillSheet();
  }

  /// <summary>
  /// If the picker is cancelled or the folder has no local path, the setting stays as it was and
  /// the sheet is simply redrawn.
  /// </summary>
  private async Task PickDefaultTarget() {
    var folders = await StorageProvider.OpenFolderPickerAsync(
        new FolderPickerOpenOptions { Title = Lang.T("Папка для загрузок"),
                                      AllowMultiple = false });
    if (folders.Count > 0) {
      var local = folders[0].TryGetLocalPath();
      if (!string.IsNullOrEmpty(local)) {
        SetDefaultTarget("own", local);
        return;
      }
    }
    FillSheet();
  }

  /// <summary>
  /// Loads an image from the assembly's embedded brand assets. The stream is disposed when the
  /// method returns.
  /// </summary>
  private static Bitmap Brand(string file) {
    using var stream = AssetLoader.Open(new Uri(
        $"avares://{nameof(BradaLin)}/Assets/brand/{file}"));
    return new Bitmap(stream);
  }

  private static Image Sharp(Image image) {
    RenderOptions.SetBitmapInterpolationMode(
        image, BitmapInterpolationMode.HighQuality);
    return image;
  }

  /// <summary>
  /// Opens the domain over https through the shell. Any exception is swallowed, so a failed launch
  /// leaves the window running.
  /// </summary>
  private static Button Link(string domain) {
    var link = new Button {
        Content = domain,
        Classes = { "crumb", "link" },
        Padding = new Thickness(0, 1),
        Margin = new Thickness(0, 0, 16, 0)
    };
    link.Click += (_, _) => {
      try { Process.Start(new ProcessStartInfo { FileName = $"https://{domain}",
                                                 UseShellExecute = true }); }
      catch { }
    };
    return link;
  }

  /// <summary>
  /// Each logo uses its light variant only when Look is exactly "light". Any other look gets the
  /// dark one.
  /// </summary>
  private void FillAbout() {
    SheetBody.Children.Add(Sharp(new Image {
      Source = Brand(_settings.Look == "light" ? "Briterel_Logo_Light_1600.png"
                                           : "Briterel_Logo_Dark_1600.png"),
      Height = 56,
      HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
      Margin = new Thickness(0, 0, 0, 10)
    }));
    Head("Get Tools");
    Note("Всё, что ставится и скачивается на машину с Windows, из одного "
         + "окна: пакеты WinGet, образ Windows, системные утилиты, утилиты "
         + "для железа, драйверы, программы для монтажа и графики. "
         + "Портативная: всё своё хранит рядом с собой.");

    _into = null;
    var (left, right) = Columns();
    Open(left, "ВЕРСИЯ И ПЛАТФОРМА");
    // A null version is shown as an em dash.
    Pair("Версия", Paths.Version ?? "—", 130);
    Pair("Система", RuntimeInformation.OSDescription, 130);
    Pair(".NET", Environment.Version.ToString(), 130);
    Pair("Avalonia", typeof(Avalonia.AvaloniaObject).Assembly
               .GetName().Version?.ToString() ?? "", 130);
    Open(right, "ПАПКИ");
    Pair("Программа", Paths.Root, 130);
    Pair("Настройки окна", Settings.FilePath, 130);
    Pair("Журналы", Paths.ProgramLogs, 130);
    // Shows the resolved download folder rather than the raw setting.
    Pair("Загрузки", DefaultTarget(), 130);

    Open(Below(), "АВТОР");
    Add(Sharp(new Image {
      Source = Brand(_settings.Look == "light" ? "Privedor_Logo_Light_1600.png"
                                           : "Privedor_Logo_Dark_1600.png"),
      Height = 40,
      HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
      Margin = new Thickness(0, 2, 0, 4)
    }));
    Add(new StackPanel {
      Orientation = Avalonia.Layout.Orientation.Horizontal,
      Children = { Link("briterel.example"), Link("privedor.example") }
    });
    _into = null;
  }

  /// <summary>
  /// Loads the command memory and restores the last unsent text into the box. It also gives the
  /// terminal controls fixed automation ids and builds the history flyout.
  /// </summary>
  private void WireTerminal() {
    _commands = TerminalMemory.Load();
    CommandBox.Text = _commands.Last;
    PixelGrid.Field(CommandBox);
    foreach (var (control, id) in new (Control, string)[] {
        (CommandBox, "command_box"), (CommandRunButton, "command_run"),
        (CommandHistoryButton, "command_history"), (ShellPwsh, "shell_pwsh"),
        (ShellCmd, "shell_cmd")}) {
      AutomationProperties.SetAutomationId(control, id);
    }
    MarkShell();
    ShellPwsh.Click += (_, _) => SetShell("pwsh");
    ShellCmd.Click += (_, _) => SetShell("cmd");
    CommandRunButton.Click += (_, _) => SendCommand();
    // Enter sends the command, and Up and Down step through history in opposite directions.
    // Marking the key handled stops the TextBox from also acting on it.
    CommandBox.KeyDown += (_, e) => {
      if (e.Key == Key.Enter) { SendCommand(); e.Handled = true; }
      else if (e.Key == Key.Up) { Recall(1); e.Handled = true; }
      else if (e.Key == Key.Down) { Recall(-1); e.Handled = true; }
    };
    var search = new TextBox {
      Classes = { "masks" },
      PlaceholderText = Lang.T("поиск по списку"),
      MinHeight = 24,
      Height = 24,
      Padding = new Thickness(8, 0),
      VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center
    };
    PixelGrid.Field(search);
    AutomationProperties.SetAutomationId(search, "find_commands");
    var lines = new StackPanel();
    var panel = new StackPanel {
      Children = {
        search,
        new ScrollViewer { Content = lines, MaxHeight = 380,
                           Margin = new Thickness(0, 6, 0, 0),
                           HorizontalScrollBarVisibility =
                               Avalonia.Controls.Primitives
                                   .ScrollBarVisibility.Disabled }
      }
    };
    var flyout = new Flyout {
      Content = panel,
      Placement = PlacementMode.TopEdgeAlignedRight
    };
    flyout.FlyoutPresenterClasses.Add("dropdown");
    CommandHistoryButton.Flyout = flyout;
    // The list is refilled when the flyout opens and on every search edit.
    search.TextChanged += (_, _) => FillList();
    flyout.Opening += (_, _) => FillList();
    // Focus waits for Opened, once the search box is actually shown.
    flyout.Opened += (_, _) => search.Focus();
  }

  private void SetShell(string shell) {
    _commands.Shell = shell;
    _commands.Save();
    MarkShell();
  }

  /// <summary>
  /// Any shell value other than "cmd" counts as pwsh, so exactly one toggle is checked.
  /// </summary>
  private void MarkShell() {
    ShellPwsh.IsChecked = _commands.Shell != "cmd";
    ShellCmd.IsChecked = _commands.Shell == "cmd";
  }

  private void Put(string command) {
    CommandBox.Text = command;
    CommandBox.CaretIndex = command.Length;
    CommandBox.Focus();
  }

  /// <summary>
  /// `_recall` at -1 means the live typed text. For example, with three entries: Up saves the typed
  /// text and shows entries[0], two more Ups reach entries[2] and stop there, and Downs lead back
  /// to -1, which restores the saved text.
  /// </summary>
  private void Recall(int step) {
    var entries = _commands.Recall();
    if (entries.Count == 0) return;
    if (_recall < 0) _typed = CommandBox.Text ?? "";
    _recall = Math.Clamp(_recall + step, -1, entries.Count - 1);
    Put(_recall < 0 ? _typed : entries[_recall]);
  }

  /// <summary>
  /// When the program is not ready, the method returns before anything is recorded, so the text
  /// stays in the box.
  /// </summary>
  private void SendCommand() {
    var command = (CommandBox.Text ?? "").Trim();
    if (command.Length == 0) return;
    if (_told == null || !Door.Ready) {
      SetStatus("Консольная команда программы ещё не готова.");
      return;
    }
    _commands.Used(command);
    _commands.Last = "";
    _commands.Save();
    _recall = -1;
    CommandBox.Text = "";
    if (_runner.Running || _asking) {
      // The shell is captured at send time, so switching the toggle later does not change commands
      // already queued.
      _queued.Enqueue((_commands.Shell, command));
      SetStatus(Lang.F("Команда в очереди ({0}): пойдёт, когда закончится "
                           + "операция.",
                       _queued.Count));
      return;
    }
    StartCommand(_commands.Shell, command);
  }

  /// <summary>
  /// Returns with a status message if the loaded program description has no card operation whose id
  /// is TerminalOperation. Otherwise the payload is {"shell","command"} as JSON, and the title is
  /// labelled "CMD" only for cmd and "PS" for anything else.
  /// </summary>
  private void StartCommand(string shell, string command) {
    var node = _told?.CardOperations.FirstOrDefault(
        node => node.Id == TerminalOperation);
    if (node == null) {
      SetStatus("В описании программы нет операции терминала.");
      return;
    }
    var payload = new JsonObject { ["shell"] = shell,
                                   ["command"] = command }
                      .ToJsonString();
    Begin(node, "", payload,
          new Dictionary<string, string> { ["shell"] = shell,
                                           ["command"] = command },
          $"{(shell == "cmd" ? "CMD" : "PS")} › {command}",
          "", null, true);
  }

  /// <summary>
  /// Starts at most one queued command per call, and only while the runner is idle.
  /// </summary>
  private void NextCommand() {
    if (_queued.Count == 0 || _runner.Running) return;
    var (shell, command) = _queued.Dequeue();
    StartCommand(shell, command);
  }

  /// <summary>
  /// Drops all pending commands and stores the trimmed box text as Last, which WireTerminal puts
  /// back into the box on the next load.
  /// </summary>
  private void KeepCommand() {
    _queued.Clear();
    _commands.Last = (CommandBox.Text ?? "").Trim();
    _commands.Save();
  }
}
