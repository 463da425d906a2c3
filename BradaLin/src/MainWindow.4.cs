using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BradaLin.Core;
using BradaLin.Views;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace BradaLin;

public partial class MainWindow : Window
{
    /// <summary>Двойной щелчок по сборке: та же кнопка, что в панели.</summary>
    private async void PressVersion(string kind, string id, Option option, Field field)
    {
        if (_told == null || !Door.Ready || _asking || _view is not { } view) return;
        if (_runner.Running) { SetStatus("Идёт другая операция."); return; }

        string wanted = kind == "link" ? "vendor_link" : "vendor_download";
        var node = view.Page.Operations.FirstOrDefault(one => one.Id == wanted && one.Runs);
        if (node == null) return;
        Shell.Focus();

        string target = _target;
        string source = Door.SourceOf(view.Page, _source);
        var values = _store.Of(view.Page);
        string taken = values.ForDoor(node, field.Id, id);
        var changed = values.ChangedOf(node, field.Id, id);
        if (!await MayRun(node, taken, source, target, "")) return;
        Begin(node, target, taken, changed, $"{node.Name}: {option.Name}", source);
    }

    /// <summary>Кнопки под картинкой вместо сборок: где взять пакет и куда его положить.</summary>
    private async void PressCard(string kind, Option option)
    {
        if (_told == null || !Door.Ready || _asking) return;

        // Страница загрузки своего главного сайта (Node.js, Ollama…) — не операция узла:
        // её узел не знает, а link отдаст, и при смене локали вернётся свежей — без обновления набора.
        if (kind == "page")
        {
            SetStatus(Lang.F("Ищу страницу загрузки: {0}…", option.Name));
            var reply = await Door.Call(["link", "--package", option.Key], timeoutMs: 60000);
            string url = "";
            try
            {
                var last = reply.Out.Split('\n').Select(text => text.Trim()).LastOrDefault(text => text.StartsWith('{')) ?? "";
                using var json = JsonDocument.Parse(last);
                url = json.RootElement.TryGetProperty("url", out var value) ? value.GetString() ?? "" : "";
            }
            catch { /* пустой ответ ниже */ }
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                SetStatus(Lang.F("Страница загрузки не найдена: {0}", option.Name));
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                SetStatus(Lang.F("Открыто: {0}", url));
            }
            catch (Exception e) { SetStatus(Lang.F("Страница не открылась: {0}", e.Message)); }
            return;
        }

        if (_runner.Running) { SetStatus("Идёт другая операция."); return; }
        string id = kind == "archive" ? "package_archive" : "package_download";
        var node = _told.CardOperations.FirstOrDefault(node => node.Id == id);
        if (node == null) return;

        string values = new JsonObject { ["download_package_id"] = option.Key }.ToJsonString();
        Begin(node, _target, values, new() { ["download_package_id"] = option.Key }, $"{node.Name}: {option.Name}", "");
    }

    /// <summary>В запекаемый терминал идёт только команда и то, что она сама пишет: сцена и прощание — нет.</summary>
    private List<string> OnlyTheCommand(List<string> lines)
    {
        var shown = new List<string>(lines.Count);
        foreach (string line in lines)
        {
            string text = Regex.Replace(line, "\x1b\\[[0-9;]*m", "");
            if (!_commandSaid)
            {
                if (text.StartsWith("[CMD] ", StringComparison.Ordinal)) _commandSaid = true;
                continue;
            }
            if (text.StartsWith("Traceback (most recent call last):", StringComparison.Ordinal)) _commandOver = true;
            if (_commandOver || text.StartsWith("[EXIT] ", StringComparison.Ordinal)
                             || text.StartsWith("Finished operation:", StringComparison.Ordinal)) continue;
            shown.Add(line);
        }
        return shown;
    }

    /// <summary>Разводка одного запуска: обычного, скачки или запеканки.</summary>
    private void Begin(Node node, string target, string values, Dictionary<string, string> changed,
        string? name = null, string source = "", string? secret = null, bool command = false)
    {
        _commandRun = command;
        _commandSaid = _commandOver = false;
        if (_sheet.Length > 0) ToggleSheet(_sheet);   // запуск открывает терминал, не страницу
        _runName = name ?? PathName(node);
        _started = DateTime.Now;
        _finish = null;
        _stopAsked = _stopAgain = false;
        _ansi.Reset();
        AppendLines(["", $"===== {_runName} ====="], live: false);
        if (!command)
            AppendLines([$"[GUI] {Door.RunLine(node.Id, source, target, changed, prompt: secret == null ? "" : node.Prompt)}"], live: false);

        // Прежде чем идти в скрипт: ни один не должен получить значение, достойное запуска, не прошедшее по правилам.
        string? unfit = Door.Prepare(values);
        if (unfit is { Length: > 0 })
        {
            AppendLines([$"[ERR] {Lang.F("запуск не подготовлен: {0}", unfit)}"], live: false);
            SetStatus("Не запустилось: причина в терминале.");
            return;
        }

        string? error = _runner.Start(Door.Run(node.Id, source, target,
            prompt: secret == null ? "" : node.Prompt, secret: secret));
        if (error != null)
        {
            AppendLines([$"[ERR] {Lang.F("не запустилось: {0}", error)}"], live: false);
            SetStatus("Не запустилось: причина в терминале.");
            return;
        }
        RunNameText.Text = Upper(name ?? node.Name);
        RunNameText.Classes.Set("idle", false);
        OutcomeText.Text = Upper(Lang.T("идёт"));
        SetTone(OutcomeText, "quiet");
        SetStatus(_runName);
        ProgressBar.IsVisible = true;
        ProgressBar.IsIndeterminate = true;
        ShowClock();
        _clock.Start();
        ShowActivity("");
        ApplyBusy();
    }

    // ---- строка действия ---------------------------------------------

    private void ShowActivity(string text, bool? shown = null)
    {
        _activity = text.Trim();
        bool visible = shown ?? _runner.Running;
        if (visible)
        {
            if (_activity.Length > 0) LiveLine.Paint(ActivityText, _activity);
            else LiveLine.Quiet(ActivityText, $"{_runName}…");
        }
        ActivityDot.Classes.Set("pulse", visible);
        ActivityRow.IsVisible = visible;
    }

    /// <summary>Тон большой буквы справа: тихий / зелёный ГОТОВО / жёлтый ОСТАНОВЛЕНО / красный ОШИБКА.</summary>
    private static void SetTone(TextBlock number, string tone)
    {
        foreach (string name in new[] { "idle", "good", "bad", "warn", "quiet" }) number.Classes.Set(name, name == tone);
    }

    // ---- события ------------------------------------------------------

    private void OnOutput(IReadOnlyList<string> lines)
    {
        var kept = new List<string>(lines.Count);
        foreach (string text in lines)
        {
            var evt = Door.Read(text);
            if (evt == null) { kept.Add(text); continue; }
            switch (evt.Kind)
            {
                case "progress":
                    ProgressBar.IsIndeterminate = evt.Progress <= 0;
                    if (evt.Progress > 0) ProgressBar.Value = Math.Max(2, Math.Min(100, evt.Progress * 100));
                    break;
                case "activity":
                    ShowActivity(evt.Activity);
                    break;
                case "finished":
                    _finish = evt;   // в терминал не идёт
                    break;
            }
        }
        AppendLines(_commandRun ? OnlyTheCommand(kept) : kept);
    }

    private void ShowClock()
    {
        var spent = DateTime.Now - _started;
        ClockText.Text = spent.TotalHours >= 1
            ? spent.ToString(@"h\:mm\:ss")
            : spent.ToString(@"mm\:ss");
        ClockText.Classes.Set("idle", false);
    }

    private void StopRun()
    {
        if (!_runner.Running) return;
        if (_stopAsked)
        {
            if (!_stopAgain) return;
            _stopAgain = false;
            _killTimer?.Stop();
            ApplyBusy();
            AppendLines([$"[GUI] {Lang.T("СТОП нажат повторно: операция завершена принудительно")}"], live: false);
            _runner.Stop();
            return;
        }
        _stopAsked = true;
        ApplyBusy();
        AppendLines([$"[GUI] {Lang.T("остановлено кнопкой СТОП: операция останавливается сама")}"], live: false);
        SetStatus(Lang.F("{0}: останавливается…", _runName));

        string? errors = Door.AskToStop();
        if (errors != null && errors.Length > 0)
        {
            AppendLines([$"[GUI] {Lang.F("сигнал остановки не записан ({0}): операция завершена принудительно", errors)}"], live: false);
            _runner.Stop();
            return;
        }
        _killTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _killTimer.Tick += (_, _) =>
        {
            _killTimer?.Stop();
            if (!_runner.Running) return;
            AppendLines([$"[GUI] {Lang.F("операция не остановилась за {0} с: завершена принудительно", StopWaitSeconds)}"], live: false);
            _runner.Stop();
        };
        _killTimer.Start();

        _againTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _againTimer.Tick += (_, _) =>
        {
            _againTimer?.Stop();
            if (!_runner.Running || !_stopAsked) return;
            _stopAgain = true;
            ApplyBusy();
        };
        _againTimer.Start();
    }

    private void OnFinished(int code, bool stopped)
    {
        _clock.Stop();
        _killTimer?.Stop();
        _againTimer?.Stop();
        ShowClock();

        string outcome = stopped ? "stopped"
            : _finish?.Outcome is { Length: > 0 } wrote ? wrote
            : code == 130 ? "stopped" : code == 2 ? "refused" : code == 0 ? "done" : "failed";

        var (word, tone) = outcome switch
        {
            "done" => ("готово", "good"),
            "stopped" => ("остановлено", "warn"),
            "refused" => ("отказ", "bad"),
            _ => ("ошибка", "bad"),
        };

        _ansi.Reset();
        AppendLines([$"===== {(outcome == "done" ? "OK" : outcome == "stopped" ? "STOPPED" : "FAILED")}: {_runName} · {ClockText.Text} ====="], live: false);

        string? reason = _finish?.Message;
        if (reason is { Length: > 0 } && outcome is "failed" or "refused")
        {
            var hit = _commandRun ? Regex.Match(reason, @"exit code (-?\d+)") : Match.Empty;
            AppendLines([$"[ERR] {(hit.Success ? Lang.F("код выхода {0}", hit.Groups[1].Value) : reason)}"], live: false);
        }

        OutcomeText.Text = Upper(Lang.T(word));
        SetTone(OutcomeText, tone);
        ProgressBar.IsVisible = false;
        ShowActivity("", false);
        ShowDrives();

        SetStatus(outcome switch
        {
            "done" => Lang.F("Готово: {0}", _runName),
            "stopped" => Lang.F("Остановлено: {0}", _runName),
            "refused" => Lang.F("{0}: отказ до начала - причина в терминале.", _runName),
            _ => Lang.F("{0}: ошибка - подробности в терминале.", _runName),
        });
        if (outcome == "done")   // после сборки файлы на месте: выбор берётся заново, по новой папке
        {
            bool mine = false;
            foreach (var page in _views.Values)
                if (page.Form.DropListsAfterRun()) { page.Stale = true; mine |= ReferenceEquals(page, _view); }
            if (mine) RebuildSoon();
        }
        ApplyBusy();
        if (_closeAfterRun) { Close(); return; }
        NextCommand();   // остались слова из командной строки: следующим
    }

    private void RestartElevated()
    {
        if (_runner.Running || _asking)
        {
            SetStatus("Идёт операция: перезапустить окно с правами можно, когда она закончится.");
            return;
        }
        var start = SystemInfo.ElevatedStart();
        if (start == null) return;
        SaveWindow();
        OneWindow.Release();
        try { using (Process.Start(start)) { } }
        catch (Exception) { OneWindow.Retake(); SetStatus("Окно осталось с обычными правами."); return; }
        Close();
    }

    /// <summary>Операция идёт сама: окно не закрывается вместе с ней, пока не спросит.</summary>
    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_runner.Running && e.CloseReason == WindowCloseReason.WindowClosing)
        {
            e.Cancel = true;
            if (!_closeAfterRun) AskToClose();   // второй крестик — уже остановка, без второго вопроса
            return;
        }
        if (_runner.Running)
        {
            Door.AskToStop();
            _runner.StopForClose();
        }
        SaveWindow();
        KeepCommand();
        if (!_runner.Running) Paths.DropSession();
    }

    private async void AskToClose()
    {
        if (_closeAsking) return;
        _closeAsking = true;
        try
        {
            if (!await AskDialog.YesNo(this, "Закрыть окно и остановить операцию?",
                    Lang.F("Идёт «{0}».", _runName)
                    + "\n" + Lang.T("Операция остановится сама в ближайшей безопасной точке. Окно закроется, когда она остановится."),
                    "burn")) return;
            if (!_runner.Running) { Close(); return; }   // успела доиграть, пока спрашивали
            _closeAfterRun = true;
            StopRun();
        }
        finally { _closeAsking = false; }
    }

    // ---- листы --------------------------------------------------------

    private void ToggleSheet(string key)
    {
        _sheet = _sheet == key ? "" : key;
        SheetSettings.IsChecked = _sheet == "settings";
        SheetAbout.IsChecked = _sheet == "about";
        bool open = _sheet.Length > 0;
        SectionRow.IsVisible = Zones.IsVisible = !open;
        SheetHost.IsVisible = open;
        FillSheet();
        if (!open) Shell.Focus();   // фокус на окне: сочетания клавиш живут в нём
    }

    private void FillSheet()
    {
        SheetBody.Children.Clear();
        _into = null;
        if (_sheet == "settings") FillSettings();
        else if (_sheet == "about") FillAbout();
        else return;
        if (Lang.Code != "ru") Lang.Walk(SheetBody);   // надписи листа — на выбранный язык
        CentreWords();
    }

    private void Add(Control control) => (_into ?? SheetBody).Children.Add(control);
    private void Head(string text) => SheetBody.Children.Add(new TextBlock { Text = text, FontWeight = FontWeight.SemiBold, FontSize = 16, Margin = new Avalonia.Thickness(0, 0, 0, 8) });

    /// <summary>Сетка с ровными столбцами для секций листа.</summary>
    private (StackPanel, StackPanel) Columns()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,*") };
        var left = new StackPanel { Spacing = 10 };
        var right = new StackPanel { Spacing = 10 };
        Grid.SetColumn(right, 2);
        grid.Children.Add(left);
        grid.Children.Add(right);
        _into = null;   // после сетки всё снова в один столбец
        SheetBody.Children.Add(grid);
        return (left, right);
    }

    /// <summary>Блок на всю ширину под колонками.</summary>
    private StackPanel Below()
    {
        var below = new StackPanel { Margin = new Avalonia.Thickness(0, 10, 0, 0) };
        _into = null;
        SheetBody.Children.Add(below);
        return below;
    }

    /// <summary>Открывает раздел листа: подзаголовок и рамка, в которые дальше идёт всё через Add.</summary>
    private void Open(Panel column, string title)
    {
        var inner = new StackPanel { Spacing = 2 };
        inner.Children.Add(new TextBlock { Text = title, Classes = { "caption" }, Margin = new Avalonia.Thickness(0, 0, 0, 4) });
        column.Children.Add(new Border { Classes = { "subcard" }, Child = inner });
        _into = inner;
    }

    private void Note(string text) => Add(new TextBlock { Text = text, Classes = { "note" } });

    private void Pair(string key, string value, int keyWidth = 130)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions($"{keyWidth},*") };
        grid.Children.Add(new TextBlock
        {
            Text = key, Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Top,
            TextWrapping = TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 0, 10, 0),
        });
        var val = new SelectableTextBlock { Text = value, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(val, 1);
        grid.Children.Add(val);
        Add(grid);
    }

    private static WrapPanel Chips() => new()
    {
        Orientation = Orientation.Horizontal, ItemSpacing = 6, LineSpacing = 6,
        Margin = new Avalonia.Thickness(0, 2, 0, 4),
    };

    private ToggleButton Chip(string label, bool chosen, string tip, Action press)
    {
        var chip = new ToggleButton { Content = label, Classes = { "switch" }, IsChecked = chosen };
        if (tip.Length > 0) ToolTip.SetTip(chip, Lang.T(tip));
        chip.Click += (_, _) => press();
        return chip;
    }

    private void FillSettings()
    {
        Head("SETTINGS");
        var (left, right) = Columns();

        Open(left, "ПАПКА ЗАГРУЗОК");
        var targets = Chips();
        targets.Children.Add(Chip("DOWNLOADS WINDOWS", _settings.Target == "downloads", "Папка «Загрузки» этого пользователя Windows.", () => SetDefaultTarget("downloads", "")));
        targets.Children.Add(Chip("OUTPUT ПРОГРАММЫ", _settings.Target == "output", "Папка output рядом с программой: всё скачанное едет вместе с ней.", () => SetDefaultTarget("output", "")));
        targets.Children.Add(Chip("СВОЯ…", _settings.Target == "own", "Выбрать любую папку.", async () => await PickDefaultTarget()));
        Add(targets);
        Pair("Сейчас", DefaultTarget(), keyWidth: 130);
        Note("Сюда кладутся скачанные файлы, образы и распакованные сборки, когда окно открывается. На время работы папку меняет поле ЗАГРУЗКИ над терминалом.");

        Open(left, "ЦВЕТА");
        var theme = Chips();
        foreach (var (look, name) in new[] { ("codedark", "BRITEREL CODE DARK"), ("vault", "BRITEREL VAULT DARK"), ("dark", "BRITEREL DARK"), ("light", "BRITEREL LIGHT") })
            theme.Children.Add(Chip(name, _settings.Look == look, "", () => SetTheme(look)));
        Add(theme);

        var available = new HashSet<string>(Avalonia.Media.FontManager.Current.SystemFonts.Select(font => font.Name),
            StringComparer.OrdinalIgnoreCase) { "Inter", "JetBrains Mono" };   // читает GUI, есть и без установки

        Open(right, "ШРИФТ ОКНА");
        FontRow(WindowFonts.Where(available.Contains), _settings.UiFont,
            family => _settings.UiFont = family,
            13 + _settings.UiShift, 12, 15, size => _settings.UiShift = size - 13);
        Note("Размер — основного текста; названия, подписи и бейджи идут за ним.");

        Open(right, "ШРИФТ ТЕРМИНАЛА");
        FontRow(TerminalFonts.Where(available.Contains), _settings.LogFont,
            family => _settings.LogFont = family,
            _settings.LogSize, 9, 14, size => _settings.LogSize = size);

        var reset = new Button
        {
            Content = Lang.T("К УМОЛЧАНИЯМ"), Classes = { "small" },
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Avalonia.Thickness(0, 10, 0, 0),
        };
        ToolTip.SetTip(reset, Lang.T("Вернуть папку загрузок, тему, шрифты и размеры к значениям программы."));
        reset.Click += (_, _) =>
        {
            _settings.LogFont = _settings.UiFont = _settings.TargetFolder = "";
            _settings.UiShift = 0;
            _settings.LogSize = 10.5;
            _settings.Target = "downloads";
            ApplyFonts();
            ApplyDefaultTarget();
            SetTheme("codedark");
        };
        _into = null;
        SheetBody.Children.Add(reset);
    }
}
