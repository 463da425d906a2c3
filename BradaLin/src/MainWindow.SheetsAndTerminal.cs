/*
 * Builds the settings sheet and the about sheet of the main window, and wires up the terminal
 * command field. The settings chips and font rows write straight into _settings, save it, apply
 * the change and rebuild the sheet through FillSheet, so each mark is drawn again from the stored
 * values. WireTerminal loads the command memory once and builds a history flyout whose search box
 * filters the remembered commands. Enter and the run button both go through SendCommand, which
 * starts the terminal operation at once or queues it while a run or question is active.
 * NextCommand takes one queued command per call, and KeepCommand drops the queue and stores the
 * typed text.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using BradaLin.Core;
using BradaLin.Views;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;

namespace BradaLin;

/// <summary>
/// Листы настроек и «о программе», поле команд терминала.
/// </summary>
public partial class MainWindow
{
    // ================================================================ панель

    /// <summary>Ряд переключателей с переносом строк.</summary>
    private static WrapPanel Chips() => new()
    {
        Orientation = Orientation.Horizontal, ItemSpacing = 6, LineSpacing = 6,
        Margin = new Thickness(0, 2, 0, 4),
    };

    /// <summary>Надпись с выбором: выбранная держится нажатой (класс <c>.switch</c>).</summary>
    private ToggleButton Chip(string label, bool chosen, string tip, Action press)
    {
        // The chosen flag sets only the first mark; handlers that rebuild the sheet draw it again
        // from the settings.
        var button = new ToggleButton { Content = label, IsChecked = chosen };
        button.Classes.Add("switch");
        // An empty tip means no tooltip, which is how the colour chips are built.
        if (tip.Length > 0) ToolTip.SetTip(button, Lang.T(tip));
        button.Click += (_, _) => press();
        return button;
    }

    private void FillSettings()
    {
        Head("SETTINGS");
        var (left, right) = Columns();

        Open(left, "ПАПКА ЗАГРУЗОК");
        var target = Chips();
        // Each chip is lit by comparing with _settings.Target, so only the chip whose kind matches
        // is marked; an unknown value lights none.
        target.Children.Add(Chip("DOWNLOADS WINDOWS", _settings.Target == "downloads",
            "Папка «Загрузки» этого пользователя Windows.", () => SetDefaultTarget("downloads", "")));
        target.Children.Add(Chip("OUTPUT ПРОГРАММЫ", _settings.Target == "output",
            "Папка output рядом с программой: всё скачанное едет вместе с ней.", () => SetDefaultTarget("output", "")));
        // The async lambda becomes an async void Action, so Click returns while the folder picker
        // is still open.
        target.Children.Add(Chip("СВОЯ…", _settings.Target == "own",
            "Выбрать любую папку.", async () => await PickDefaultTarget()));
        Add(target);
        // This shows the resolved folder, not the chosen kind: "own" with an empty folder shows
        // the system Downloads path.
        Pair("Сейчас", DefaultTarget(), 130);
        Note("Сюда кладутся скачанные файлы, образы и распакованные сборки, когда окно открывается. На время работы папку меняет поле ЗАГРУЗКИ над терминалом.");

        Open(left, "ЦВЕТА");
        var look = Chips();
        foreach (var (name, caption) in new[]
        {
            ("codedark", "BRITEREL CODE DARK"), ("vault", "BRITEREL VAULT DARK"),
            ("dark", "BRITEREL DARK"), ("light", "BRITEREL LIGHT"),
        })
        {
            look.Children.Add(Chip(caption, _settings.Look == name, "", () => SetTheme(name)));
        }
        Add(look);

        // The installed system fonts, compared without case, plus the two families added by hand
        // so they pass the filter below even when the system lacks them.
        var installed = new HashSet<string>(
            FontManager.Current.SystemFonts.Select(font => font.Name), StringComparer.OrdinalIgnoreCase)
        { "Inter", "JetBrains Mono" };

        Open(right, "ШРИФТ ОКНА");
        // The window size is stored as a shift from 13: picking 14 saves UiShift 1, and the
        // buttons keep it within 12 to 15.
        FontRow(WindowFonts.Where(installed.Contains), _settings.UiFont,
            family => _settings.UiFont = family,
            13 + _settings.UiShift, 12, 15, size => _settings.UiShift = size - 13);
        Note("Размер — основного текста; названия, подписи и бейджи идут за ним.");

        Open(right, "ШРИФТ ТЕРМИНАЛА");
        // The terminal size is stored as an absolute value, limited to 9 to 14.
        FontRow(TerminalFonts.Where(installed.Contains), _settings.LogFont,
            family => _settings.LogFont = family,
            _settings.LogSize, 9, 14, size => _settings.LogSize = size);

        var reset = new Button
        {
            Content = Lang.T("К УМОЛЧАНИЯМ"), HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 10, 0, 0),
        };
        reset.Classes.Add("small");
        ToolTip.SetTip(reset, Lang.T("Вернуть папку загрузок, тему, шрифты и размеры к значениям программы."));
        reset.Click += (_, _) =>
        {
            // Empty font names mean the program default, and an empty TargetFolder makes
            // DefaultTarget fall back to system Downloads.
            _settings.UiFont = _settings.LogFont = _settings.TargetFolder = "";
            _settings.UiShift = 0;
            _settings.LogSize = 10.5;
            _settings.Target = "downloads";
            ApplyFonts();
            ApplyDefaultTarget();
            SetTheme("codedark");
        };
        // Clearing _into ends the last opened section, so later Add calls no longer land in the
        // right column.
        _into = null;
        SheetBody.Children.Add(reset);
    }

    /// <summary>Кнопки шрифтов, каждая своим начертанием, и размер кнопками − и +.</summary>
    private void FontRow(IEnumerable<string> families, string chosen, Action<string> setFamily,
                         double size, double min, double max, Action<double> setSize)
    {
        // An empty choice marks JetBrains Mono as the selected button.
        if (chosen.Length == 0) chosen = "JetBrains Mono";

        var row = Chips();
        foreach (var family in families)
        {
            var button = new ToggleButton
            {
                Content = family, FontFamily = App.Family(family),
                IsChecked = string.Equals(family, chosen, StringComparison.OrdinalIgnoreCase),
            };
            button.Classes.Add("switch");
            // FontsChanged rebuilds the whole sheet, so every button is created again with a fresh
            // checked state.
            button.Click += (_, _) => { setFamily(family); FontsChanged(); };
            row.Children.Add(button);
        }

        var down = new Button { Content = "−", Padding = new Thickness(10, 0) };
        down.Classes.Add("small");
        var value = new TextBlock
        {
            Text = size.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
            VerticalAlignment = VerticalAlignment.Center, MinWidth = 34,
            TextAlignment = Avalonia.Media.TextAlignment.Center,
        };
        var up = new Button { Content = "+", Padding = new Thickness(10, 0) };
        up.Classes.Add("small");
        // The size is captured when the row is built, and the sheet is rebuilt after each click,
        // so each press starts from the current value; the step is 0.5 and is clamped, so 15 stays
        // 15 and 10.5 goes down to 10.
        down.Click += (_, _) => { setSize(Math.Max(min, size - 0.5)); FontsChanged(); };
        up.Click += (_, _) => { setSize(Math.Min(max, size + 0.5)); FontsChanged(); };

        row.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Margin = new Thickness(12, 0, 0, 0),
            Children = { down, value, up },
        });
        Add(row);
    }

    /// <summary>Шрифт и размер вступают в силу сразу, без перезапуска.</summary>
    private void FontsChanged()
    {
        // The change is saved first, then pushed into the app resources, then the sheet is drawn
        // again with the new values.
        _settings.Save();
        ApplyFonts();
        FillSheet();
    }

    /// <summary>Раскладывает настроенные шрифты и размеры по ресурсам; экран перерисовывается на месте.</summary>
    private void ApplyFonts()
    {
        App.SetFonts(_settings.UiFont, _settings.LogFont);
        App.SetSizes(_settings.UiShift, _settings.LogSize);
        OutdateAll(false);
        SnapToPixels();
    }

    /// <summary>Папка, куда всё скачивается, если операция не назвала другую.</summary>
    private string DefaultTarget() => _settings.Target switch
    {
        "output" when _told is not null => _told.Paths.Output,
        "own" when _settings.TargetFolder.Length > 0 => _settings.TargetFolder,
        _ => Paths.SystemDownloads,
    };

    /// <summary>Сводит настройку и поле выбора.</summary>
    private void ApplyDefaultTarget()
    {
        // _target is the working download folder; the box shows only its short form.
        _target = DefaultTarget();
        TargetBox.Text = Paths.Short(_target);
        ShowDrives();
    }

    /// <summary>Запоминает выбранную папку загрузок и сразу показывает её.</summary>
    private void SetDefaultTarget(string kind, string folder)
    {
        // Downloads and output pass an empty folder, which clears any folder picked earlier.
        _settings.Target = kind;
        _settings.TargetFolder = folder;
        _settings.Save();
        ApplyDefaultTarget();
        FillSheet();
    }

    /// <summary>Своя папка выбирается в системном диалоге.</summary>
    private async Task PickDefaultTarget()
    {
        var picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Lang.T("Папка для загрузок"), AllowMultiple = false,
        });
        // A picked item with no local path is treated like a cancel.
        if (picked.Count > 0 && picked[0].TryGetLocalPath() is { Length: > 0 } path)
        {
            SetDefaultTarget("own", path);
            return;
        }

        // The rebuild also undoes the check that the click itself put on the СВОЯ… toggle.
        FillSheet();                                 // отменили: отметка остаётся на прежнем
    }

    /// <summary>Картинка бренда из ресурсов программы.</summary>
    private static Bitmap Brand(string file)
    {
        // Bitmap decodes the stream in its constructor, so the stream can be disposed when the
        // method returns.
        using var stream = AssetLoader.Open(new Uri($"avares://BradaLin/Assets/brand/{file}"));
        return new Bitmap(stream);
    }

    /// <summary>Уменьшенное лого сглаживается с высоким качеством.</summary>
    private static Image Sharp(Image image)
    {
        // The source files are 1600 px wide but are shown 56 or 40 px high, so high-quality
        // scaling keeps the edges smooth.
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
        return image;
    }

    /// <summary>
    /// Ссылка на сайт: кнопка с классами <c>.crumb</c> и <c>.link</c>, открывает адрес в обозревателе.
    /// </summary>
    private static Button Link(string domain)
    {
        var link = new Button { Content = domain, Padding = new Thickness(0, 1), Margin = new Thickness(0, 0, 16, 0) };
        link.Classes.Add("crumb");
        link.Classes.Add("link");
        link.Click += (_, _) =>
        {
            // UseShellExecute lets the system open the https address with its default handler.
            try { Process.Start(new ProcessStartInfo("https://" + domain) { UseShellExecute = true }); }
            catch { /* в окне без обозревателя — молча */ }
        };
        return link;
    }

    /// <summary>Лист «о программе»: лого, версии, папки и автор.</summary>
    private void FillAbout()
    {
        // Only the "light" look gets the light logo; the three dark looks share the dark one.
        var logo = new Image
        {
            Source = Brand(_settings.Look == "light" ? "Briterel_Logo_Light_1600.png" : "Briterel_Logo_Dark_1600.png"),
            Height = 56, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 10),
        };
        SheetBody.Children.Add(Sharp(logo));

        Head("Get Tools");
        Note("Всё, что ставится и скачивается на машину с Windows, из одного окна: пакеты WinGet, образ Windows, системные утилиты, утилиты для железа, драйверы, программы для монтажа и графики. Портативная: всё своё хранит рядом с собой.");
        // Resets the section target so the columns start fresh after the heading note.
        _into = null;
        var (left, right) = Columns();

        Open(left, "ВЕРСИЯ И ПЛАТФОРМА");
        // A missing version shows a dash.
        Pair("Версия", Paths.Version ?? "—", 130);
        Pair("Система", RuntimeInformation.OSDescription, 130);
        Pair(".NET", System.Environment.Version.ToString(), 130);
        // The Avalonia version is read from its assembly; if it is missing, an empty string is
        // shown.
        Pair("Avalonia", typeof(AvaloniaObject).Assembly.GetName().Version?.ToString() ?? "", 130);

        Open(right, "ПАПКИ");
        Pair("Программа", Paths.Root, 130);
        Pair("Настройки окна", BradaLin.Core.Settings.FilePath, 130);
        Pair("Журналы", Paths.ProgramLogs, 130);
        Pair("Загрузки", DefaultTarget(), 130);

        Open(Below(), "АВТОР");
        var author = new Image
        {
            Source = Brand(_settings.Look == "light" ? "Privedor_Logo_Light_1600.png" : "Privedor_Logo_Dark_1600.png"),
            Height = 40, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 4),
        };
        Add(Sharp(author));

        var links = new StackPanel { Orientation = Orientation.Horizontal };
        links.Children.Add(Link("tools-site.example"));
        links.Children.Add(Link("author-site.example"));
        Add(links);
        _into = null;
    }

    // ======================================================== терминал

    /// <summary>Отмеченная строка списка прежних команд; −1 — ни одна.</summary>
    private int _last = -1;

    /// <summary>Поле ввода: история на стрелках, выбор из списка, Enter выполняет.</summary>
    private void WireTerminal()
    {
        // The command memory is loaded once; Last brings back the text that KeepCommand stored at
        // the previous close.
        _commands = TerminalMemory.Load();
        CommandBox.Text = _commands.Last;
        PixelGrid.Field(CommandBox);

        // Имена полей для автоматизации.
        foreach (var (field, name) in new (Control, string)[]
        {
            (CommandBox, "command_box"), (CommandRunButton, "command_run"), (CommandHistoryButton, "command_history"),
            (ShellPwsh, "shell_pwsh"), (ShellCmd, "shell_cmd"),
        })
        {
            // Fixed automation ids let UI automation tools find these controls.
            AutomationProperties.SetAutomationId(field, name);
        }
        // The shell toggles start from the saved shell.
        MarkShell();

        ShellPwsh.Click += (_, _) => SetShell("pwsh");
        ShellCmd.Click += (_, _) => SetShell("cmd");
        CommandRunButton.Click += (_, _) => SendCommand();
        // Up and Down are marked handled so the caret does not move; Up passes +1, which walks to
        // higher indexes of the recall list.
        CommandBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) SendCommand();
            else if (e.Key == Key.Up) { Recall(+1); e.Handled = true; }
            else if (e.Key == Key.Down) { Recall(-1); e.Handled = true; }
        };

        var search = new TextBox
        {
            Classes = { "masks" }, PlaceholderText = Lang.T("поиск по списку"),
            MinHeight = 24, Height = 24, Padding = new Thickness(8, 0), VerticalContentAlignment = VerticalAlignment.Center,
        };
        PixelGrid.Field(search);
        AutomationProperties.SetAutomationId(search, "find_commands");
        var lines = new StackPanel();
        // The remembered commands, and those of them the search lets through.
        List<string> all = [];
        List<string> shown = [];
        var panel = new StackPanel
        {
            Children =
            {
                search,
                new ScrollViewer { Content = lines, MaxHeight = 380, Margin = new Thickness(0, 6, 0, 0), HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled },
            },
        };
        var flyout = new Flyout { Content = panel, Placement = PlacementMode.TopEdgeAlignedRight };
        flyout.FlyoutPresenterClasses.Add("dropdown");
        CommandHistoryButton.Flyout = flyout;
        // A new search clears the mark so an old index does not light a different row.
        search.TextChanged += (_, _) => { _last = -1; Select(); };
        // Rows are built on Opening, before the flyout shows, and focus moves to the search box
        // only once it has opened.
        flyout.Opening += (_, _) => Refill();
        flyout.Opened += (_, _) => search.Focus();

        // Up and Down in the search box move the mark over the rows; Enter takes the marked row,
        // or the first one when none is marked.
        search.KeyDown += (_, e) =>
        {
            // With no rows, the arrows and Enter do nothing here.
            if (shown.Count == 0) return;
            if (e.Key is Key.Down or Key.Up)
            {
                // With three rows and no mark (-1), Down gives 0 and Up also clamps to 0; Down on
                // row 2 stays on 2.
                _last = Math.Clamp(_last + (e.Key == Key.Down ? 1 : -1), 0, shown.Count - 1);
                Select();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // Max with 0 makes Enter take the first row when none is marked.
                Take(shown[Math.Max(_last, 0)]);
                e.Handled = true;
            }
        };

        // The memory is read on each opening, pinned commands first.
        void Refill()
        {
            search.PlaceholderText = Lang.T("поиск по списку");
            // The list is as wide as the command row, so long commands stay readable.
            panel.Width = Math.Max(CommandRow.Bounds.Width, 320);
            // Reading the memory again picks up commands sent since the last opening.
            all = _commands.Recall();
            _last = -1;
            Select();
        }

        // Rows of the commands that hold every search word; the marked one (_last) is lit.
        void Select()
        {
            lines.Children.Clear();
            // A command is shown only if it contains every word that Search.Words returns,
            // ignoring case.
            string[] words = Search.Words(search.Text);
            shown = all.Where(command => words.All(word => command.Contains(word, StringComparison.OrdinalIgnoreCase))).ToList();
            for (int i = 0; i < shown.Count; i++)
            {
                string command = shown[i];
                // The pinned flag is captured per row, so the pin button always asks for the
                // opposite state.
                bool pinned = _commands.Pinned.Contains(command);
                var pin = Icons.Sign("pin");
                var mark = new Button { Classes = { "cardicon" }, Content = pin };
                // Pinned commands get a gold pin; unpinned ones get the faint ghost style instead.
                if (pinned) pin.Stroke = Tones.Of("gold").Ink;
                else mark.Classes.Add("ghost");
                ToolTip.SetTip(mark, Lang.T(pinned ? "Открепить команду." : "Закрепить команду: она встанет в начало списка."));
                mark.Click += (_, _) => Keep(() => _commands.Pin(command, !pinned));
                var line = new Button { Classes = { "dropdownrow" }, Content = command };
                // The "on" class lights the row at _last.
                line.Classes.Set("on", i == _last);
                line.Click += (_, _) => Take(command);
                var drop = new Button { Classes = { "cardicon", "ghost" }, Content = Icons.Sign("trash-2") };
                ToolTip.SetTip(drop, Lang.T("Убрать команду из списка."));
                drop.Click += (_, _) => Keep(() => _commands.Remove(command));
                // Pin in an auto column, the command filling the middle, the trash button on the
                // right; the pin stays in column 0 by default.
                var row = new Grid { Classes = { "dropline" }, ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
                Grid.SetColumn(line, 1);
                Grid.SetColumn(drop, 2);
                row.Children.Add(mark);
                row.Children.Add(line);
                row.Children.Add(drop);
                lines.Children.Add(row);
            }
            // When the filter leaves nothing, a note replaces the empty list.
            if (lines.Children.Count == 0)
                lines.Children.Add(new TextBlock { Classes = { "note" }, Text = Lang.T("ничего не найдено"), Margin = new Thickness(4, 2) });
        }

        // A pin or a removal is saved at once and the rows are painted again.
        void Keep(Action change)
        {
            // Each change is saved at once, then the list is re-read and drawn again with the
            // current search.
            change();
            _commands.Save();
            all = _commands.Recall();
            Select();
        }

        void Take(string command)
        {
            // The flyout is hidden before Put so that focus ends up in the command box.
            flyout.Hide();
            Put(command);
        }
    }

    /// <summary>Консоль запоминает выбранную командную строку.</summary>
    private void SetShell(string shell)
    {
        _commands.Shell = shell;
        _commands.Save();
        MarkShell();
    }

    private void MarkShell()
    {
        // Any shell other than "cmd" counts as PowerShell.
        ShellPwsh.IsChecked = _commands.Shell != "cmd";
        ShellCmd.IsChecked = _commands.Shell == "cmd";
    }

    private void Put(string command)
    {
        CommandBox.Text = command;
        CommandBox.CaretIndex = command.Length;
        CommandBox.Focus();
    }

    /// <summary>Стрелка вверх листает назад, вниз возвращает набранное.</summary>
    private void Recall(int step)
    {
        var list = _commands.Recall();
        if (list.Count == 0) return;
        // _recall -1 means the user's own text; the first Up keeps it in _typed. With two entries:
        // Up gives 0, Up gives 1, Up stays 1, then Down gives 0 and Down gives -1, which brings
        // back the typed text.
        if (_recall < 0) _typed = CommandBox.Text ?? "";
        _recall = Math.Clamp(_recall + step, -1, list.Count - 1);
        Put(_recall < 0 ? _typed : list[_recall]);
    }

    /// <summary>
    /// Набранная команда запоминается в истории и выполняется; пока идёт операция, она встаёт в очередь.
    /// </summary>
    private void SendCommand()
    {
        // Surrounding spaces are trimmed, and a blank command is ignored.
        var command = (CommandBox.Text ?? "").Trim();
        if (command.Length == 0) return;
        // If the description is not loaded or Door is not ready, the command stays in the box and
        // is not remembered.
        if (_told is null || !Door.Ready) { SetStatus("Консольная команда программы ещё не готова."); return; }
        // The command is remembered before it runs or is queued; Last is cleared because the box
        // empties, and the history walk restarts from its first entry.
        _commands.Used(command);
        _commands.Last = "";
        _commands.Save();
        _recall = -1;
        CommandBox.Text = "";

        // A queued command keeps the shell chosen when it was sent, so switching shells later does
        // not change it.
        if (_runner.Running || _asking)
        {
            _queued.Enqueue((_commands.Shell, command));
            SetStatus(Lang.F("Команда в очереди ({0}): пойдёт, когда закончится операция.", _queued.Count));
            return;
        }

        StartCommand(_commands.Shell, command);
    }

    /// <summary>
    /// Команда терминала выполняется как операция из описания программы.
    /// </summary>
    private void StartCommand(string shell, string command)
    {
        // The terminal operation is looked up by its id in the description on every start.
        var node = _told?.CardOperations.FirstOrDefault(node => node.Id == TerminalOperation);
        if (node is null) { SetStatus("В описании программы нет операции терминала."); return; }

        // JsonObject escapes the command text, so echo "a" becomes {"shell":"cmd","command":"echo
        // \"a\""}. The label prefix is PS for any shell that is not cmd.
        var input = new System.Text.Json.Nodes.JsonObject { ["shell"] = shell, ["command"] = command }.ToJsonString();
        Begin(node, "", input, new() { ["shell"] = shell, ["command"] = command },
              (shell == "cmd" ? "CMD" : "PS") + " › " + command, "", null, true);
    }

    /// <summary>Очередная команда пошла, как только закончился предыдущий запуск.</summary>
    private void NextCommand()
    {
        // Each call starts at most one command and only when no run is active, so it has to be
        // called again after each finish.
        if (_queued.Count == 0 || _runner.Running) return;
        var (shell, command) = _queued.Dequeue();
        StartCommand(shell, command);
    }

    /// <summary>
    /// Очередь сбрасывается, а набранное уходит в память, чтобы при следующем запуске поле открылось с ним.
    /// </summary>
    private void KeepCommand()
    {
        // Queued commands are dropped, not run.
        _queued.Clear();
        _commands.Last = (CommandBox.Text ?? "").Trim();
        _commands.Save();
    }
}
