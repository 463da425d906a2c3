/*
 * Builds the run buttons and carries one external run from the button press to its result. Press,
 * PressVersion and PressCard check their preconditions. The first two then call MayRun for the
 * gate check and confirmation, and all three end in Begin, which prepares the door, starts _runner
 * and switches the status widgets to the running state. While the process runs, OnOutput pulls
 * door event lines out of the terminal text, and OnFinished turns the recorded finish event or the
 * exit code into an outcome, a tone and a status line. The flags _asking, _stopAsked, _stopAgain,
 * _closeAfterRun and _runner.Running all feed ApplyBusy, which has to be called again whenever one
 * of them changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BradaLin.Core;
using BradaLin.Views;

namespace BradaLin;

// Запуск и конец: кнопки с иконкой и бордовой рамкой у опасных.
public partial class MainWindow
{
    /// <summary>
    /// Creates one step button and registers it in view.RunButtons so that ApplyBusy can enable and
    /// disable it. The icon is added only when Icons.Glyph knows the node's icon. Inside a block
    /// the button gets a 4-pixel gap to its right and below; otherwise it gets a 4-pixel gap on its
    /// left.
    /// </summary>
    Button RunButton(PageView view, Node node, bool inBlock)
    {
        StackPanel content = new() { Orientation = Orientation.Horizontal, Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        if (Icons.Glyph(node.Icon) != null)
            content.Children.Add(Icons.Sign(node.Icon));
        content.Children.Add(new TextBlock { Text = Upper(node.Name) });

        Button button = new()
        {
            Tag = node,
            Classes = { "step" },
            Content = content,
            Height = 30,
            MinHeight = 30,
            Margin = inBlock ? new Avalonia.Thickness(0, 0, 4, 4) : new Avalonia.Thickness(4, 0, 0, 0),
        };
        // Tones "run" and "burn", as well as primary nodes, get the filled style, so a burn button
        // carries both "fill" and "burn".
        button.Classes.Set("fill", node.Tone == "run" || node.Tone == "burn" || node.Primary);
        button.Classes.Set("burn", node.Tone == "burn");
        // The id "run_" plus the node id gives each step a stable automation name that UI
        // automation can look up.
        AutomationProperties.SetAutomationId(button, "run_" + node.Id);
        ToolTip.SetTip(button, TipOf(node));
        // A click still goes through Press, which checks every condition again, so a press that
        // arrives while state is changing cannot start a second run.
        button.Click += (_, _) => Press(node);
        view.RunButtons.Add(button);
        return button;
    }

    /// <summary>
    /// Buttons are free only when nothing runs, no confirmation or gate check is pending (_asking),
    /// the program description _told has been loaded and the door is ready. Only Button children of
    /// ServiceRow and FolderTools are toggled; other controls in those rows keep their state.
    /// </summary>
    void ApplyBusy()
    {
        bool free = !_runner.Running && !_asking && _told != null && Door.Ready;
        if (_view != null)
            foreach (Button button in _view.RunButtons) button.IsEnabled = free;
        foreach (Control child in ServiceRow.Children.Concat(FolderTools.Children))
            if (child is Button tool) tool.IsEnabled = free;
        // СТОП виден весь запуск
        StopButton.IsVisible = _runner.Running;
        // After the first STOP press the button stays disabled until _againTimer sets _stopAgain.
        // For example, a press at 0 s disables it, and at 3 s it becomes enabled again for the
        // forced stop.
        StopButton.IsEnabled = _runner.Running && (!_stopAsked || _stopAgain);
    }

    // "Раздел → Страница → Шаг"
    static string PathName(Node node) =>
        node.Page is { Section: { } section, } page ? $"{section.Name} → {page.Name} → {node.Name}" : node.Name;

    /// <summary>
    /// Checks run in order: the node must be runnable and no dialog may be open, then no other run
    /// may be active, then the description and door must be ready. Only the busy case reports a
    /// status; the other cases return silently.
    /// </summary>
    async void Press(Node node)
    {
        if (!node.Runs || _asking) return;
        if (_runner.Running) { SetStatus("Идёт другая операция."); return; }
        if (_told == null || !Door.Ready) return;
        // Фокус уводится с кнопки, иначе Пробел потом запускал бы её повтором
        Shell.Focus();

        // Steps in the folder list run with an empty target and source, and they show the folder
        // lines as extra text in the confirmation.
        bool inFolder = _told!.Layout.Folders.Contains(node);
        string target = inFolder ? "" : _target;
        string source = inFolder ? "" : Door.SourceOf(node.Page, _source);
        Values values = _store.Of(node.Page);
        string json = values.ForDoor(node);
        Dictionary<string, string> changed = values.ChangedOf(node);

        // The predicate tells TooFew whether a field is currently in sight, and with no view every
        // field counts as visible. A non-null result is a field with fewer selected items than its
        // MinSelected, and the run stops there.
        if (values.TooFew(node, one => _view?.Form.InSight(one) ?? true) is { } thin)
        {
            SetStatus(Lang.F("«{0}»: отметьте не меньше {1}.",
                Form.NameOf(thin), thin.MinSelected));
            return;
        }

        // MayRun awaits the gate check and dialogs, so state can change meanwhile; it returns
        // false for a refusal, a cancellation, or a run that started in the meantime.
        if (!await MayRun(node, json, source, target, inFolder ? FolderLines() : ""))
            return;

        string? secret = null;
        // A non-empty Prompt means the step needs a secret answer. A null answer from the dialog
        // means the user cancelled.
        if (node.Prompt.Length > 0)
        {
            secret = await PromptDialog.Ask(this, node.Asks);
            if (secret == null) { SetStatus("Отменено."); return; }
            // За ответом в окне всё могло успеть занять - ответ тогда не пишем
            if (_runner.Running) return;
        }
        // Passing null as the name makes Begin use the full section → page → step path as the run
        // name.
        Begin(node, target, json, changed, null, source, secret);
    }

    // Ограниченное проверяет дверь, опасное надо подтвердить. Асинхронно: окно
    // подтверждения модальное и не должно парковать поток GUI.
    async Task<bool> MayRun(Node node, string json, string source, string target, string more = "")
    {
        // Setting _asking and calling ApplyBusy disables every run button for as long as the
        // checks last. The finally block restores both on every exit path, including exceptions.
        _asking = true;
        ApplyBusy();
        try
        {
            if (node.Gated)
            {
                SetStatus("Проверяю, можно ли запускать…");
                // Gate returns an empty string when the run is allowed. Any other text is the
                // refusal, which is shown both in the status line and in an OK dialog.
                string refusal = await Door.Gate(node.Id, json, source, target);
                if (refusal.Length > 0)
                {
                    SetStatus(refusal);
                    await AskDialog.Ok(this, PathName(node), refusal);
                    return false;
                }
            }

            // The question body is the node's Tip, or About when Tip is empty, plus the extra text
            // on a new line. Burn nodes pass "burn" as the dialog style.
            if (node.Dangerous
                && !await AskDialog.YesNo(this,
                    Lang.F("Выполнить «{0}»?", PathName(node)),
                    (node.Tip.Length > 0 ? node.Tip : node.About)
                        + (more.Length > 0 ? "\n" + more : ""),
                    node.Tone == "burn" ? "burn" : ""))
            {
                SetStatus("Отменено.");
                return false;
            }

            // Спросили в окне, а операцию уже запустили из другого: её монитор
            // занят, запуск ломал бы чужой - не начинаем
            return !_runner.Running && (IsVisible || _standing);
        }
        finally
        {
            _asking = false;
            ApplyBusy();
        }
    }

    // Вариант из выпадающего списка. Скачивание и ссылку на странице запускает
    // дверь, подставив в json поле.
    async void PressVersion(string kind, string id, Option option, Field field)
    {
        // The pattern copies _view into the local view, so the rest of the method keeps using the
        // same page even if _view changes during the awaits.
        if (_told == null || !Door.Ready || _asking || _view is not { } view) return;
        if (_runner.Running) { SetStatus("Идёт другая операция."); return; }

        // Kind "link" picks the vendor_link operation and any other kind picks vendor_download. If
        // the page has no such runnable operation, nothing happens.
        string wanted = kind == "link" ? "vendor_link" : "vendor_download";
        Node? node = view.Page.Operations.FirstOrDefault(one => one.Id == wanted && one.Runs);
        if (node == null) return;
        Shell.Focus();

        string target = _target, source = Door.SourceOf(view.Page, _source);
        Values values = _store.Of(view.Page);
        // The field id and option id go into both the door JSON and the changed map, so the chosen
        // option replaces that field's value for this run only.
        string json = values.ForDoor(node, field.Id, id);
        Dictionary<string, string> changed = values.ChangedOf(node, field.Id, id);
        if (!await MayRun(node, json, source, target))
            return;
        // The run name becomes the operation name, a colon and the option name, for example
        // "Download: 2.1".
        Begin(node, target, json, changed, node.Name + ": " + option.Name, source);
    }

    // Страница загрузки, архив и скачивание пакета с его карточки.
    async void PressCard(string kind, Option option)
    {
        // The "page" kind never calls _runner.Start and only looks up a link, so it is allowed
        // while another run is active; the download kinds check _runner.Running below.
        if (_told == null || !Door.Ready || _asking) return;
        if (kind == "page")
        {
            // Страница загрузки открывается в браузере
            SetStatus(Lang.F("Ищу страницу загрузки: {0}…", option.Name));
            Reply reply = await Door.Call(["link", "--package", option.Key], 60000);
            string url = "";
            // Only the last trimmed output line that starts with '{' is parsed. If no line does,
            // Parse gets an empty string and throws, the catch swallows the error and url stays
            // empty.
            try
            {
                using System.Text.Json.JsonDocument doc
                    = System.Text.Json.JsonDocument.Parse(reply.Out.Split('\n')
                        .Select(text => text.Trim()).LastOrDefault(text => text.StartsWith('{')) ?? "");
                url = doc.RootElement.TryGetProperty("url", out var value) ? value.GetString() ?? "" : "";
            }
            catch { /* дверь ответила не json */ }

            // The case-insensitive "http" prefix accepts both http and https, and any other scheme
            // or an empty url is reported as not found.
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                SetStatus(Lang.F("Страница загрузки не найдена: {0}", option.Name));
                return;
            }
            try
            {
                // UseShellExecute hands the URL to the operating system, which opens it with the
                // default handler, usually the browser.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                SetStatus(Lang.F("Открыто: {0}", url));
            }
            catch (Exception error)
            {
                SetStatus(Lang.F("Страница не открылась: {0}", error.Message));
            }
            return;
        }
        if (_runner.Running) { SetStatus("Идёт другая операция."); return; }

        // "archive" maps to package_archive and every other kind to package_download. The node
        // comes from the card operations of the description, not from the current page.
        string id = kind == "archive" ? "package_archive" : "package_download";
        Node? node = _told.CardOperations.FirstOrDefault(one => one.Id == id);
        if (node == null) return;

        // Card downloads skip MayRun, so no gate check or confirmation happens. The JSON and the
        // changed map both carry only the package key.
        string json = new System.Text.Json.Nodes.JsonObject
        {
            ["download_package_id"] = option.Key,
        }.ToJsonString();
        Begin(node, _target, json, new Dictionary<string, string>
        {
            ["download_package_id"] = option.Key,
        }, node.Name + ": " + option.Name);
    }

    /// <summary>
    /// Filters the output of a command run. Everything up to and including the first "[CMD] " line
    /// is dropped, everything from a Python traceback on is dropped, and the [EXIT] and "Finished
    /// operation:" lines are dropped. The tests strip ANSI colour codes, but the original line is
    /// kept. _commandSaid and _commandOver persist across output batches, and Begin resets them.
    /// </summary>
    List<string> OnlyTheCommand(List<string> lines)
    {
        List<string> kept = new(lines.Count);
        foreach (string line in lines)
        {
            string text = System.Text.RegularExpressions.Regex.Replace(line, "\\x1b\\[[0-9;]*m", "");
            if (!_commandSaid)
            {
                if (text.StartsWith("[CMD] ", StringComparison.Ordinal)) _commandSaid = true;
                continue;
            }
            if (text.StartsWith("Traceback (most recent call last):", StringComparison.Ordinal))
                _commandOver = true;

            if (!_commandOver && !text.StartsWith("[EXIT] ", StringComparison.Ordinal)
                && !text.StartsWith("Finished operation:", StringComparison.Ordinal))
                kept.Add(line);
        }
        return kept;
    }

    /// <summary>
    /// Resets all per-run state before anything is written or started. If Prepare or Start fails,
    /// the method returns before the running widgets and ApplyBusy are touched, so the window stays
    /// idle.
    /// </summary>
    void Begin(Node node, string target, string json, Dictionary<string, string> changed,
        string? name = null, string source = "", string? secret = null, bool command = false)
    {
        // Полей pipeline у команды нет, плашку именно для неё отдавать не из чего
        _packageRunValues = !command && _page != null ? _store.Of(_page) : null;
        _commandRun = command;
        _commandSaid = false;
        _commandOver = false;

        // An open settings or about sheet is closed by toggling its own key, so the terminal and
        // status widgets are visible during the run.
        if (_sheet.Length > 0) ToggleSheet(_sheet);
        _runName = name ?? PathName(node);
        _started = DateTime.Now;
        // Clearing _finish stops a finished event from the previous run from deciding this run's
        // outcome.
        _finish = null;
        _stopAsked = false;
        _stopAgain = false;
        _ansi.Reset();

        AppendLines(["", "===== " + _runName + " ====="]);
        // The [GUI] line echoes the run's command for ordinary steps only. The prompt name is
        // passed only when a secret was given, so the echo does not include the secret itself.
        if (!command)
            AppendLines(["[GUI] " + Door.RunLine(node.Id, source, target, changed,
                secret == null ? "" : node.Prompt)]);

        // Prepare returns error text, and null or empty means the JSON was accepted.
        string error = Door.Prepare(json);
        if (error != null && error.Length > 0)
        {
            AppendLines(["[ERR] " + Lang.F("запуск не подготовлен: {0}", error)]);
            SetStatus("Не запустилось: причина в терминале.");
            return;
        }

        // Start returns null on success, and any string is the reason the process did not start.
        string failure = _runner.Start(Door.Run(node.Id, source, target, secret == null ? "" : node.Prompt, secret));
        if (failure != null)
        {
            AppendLines(["[ERR] " + Lang.F("не запустилось: {0}", failure)]);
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
        // Called last because _runner.Running is true only now, which disables the buttons and
        // shows STOP.
        ApplyBusy();
    }

    // Что идёт сейчас: короткая строка под полем.
    void ShowActivity(string text, bool? shown = null)
    {
        // An explicit shown overrides the runner state, and OnFinished uses false to hide the row.
        // While running, an empty activity falls back to the run name with an ellipsis in the
        // quiet style.
        _activity = text.Trim();
        bool running = shown ?? _runner.Running;
        if (running)
        {
            if (_activity.Length > 0)
                LiveLine.Paint(ActivityText, _activity);
            else
                LiveLine.Quiet(ActivityText, _runName + "…");
        }
        ActivityDot.Classes.Set("pulse", running);
        ActivityRow.IsVisible = running;
    }

    /// <summary>
    /// Exactly one of the five tone classes is set, and an unknown tone clears all of them.
    /// </summary>
    static void SetTone(TextBlock number, string tone)
    {
        foreach (string name in new[] { "idle", "good", "bad", "warn", "quiet" })
            number.Classes.Set(name, name == tone);
    }

    // progress - процент полоски, activity - одна строка под полем.
    void OnOutput(IReadOnlyList<string> lines)
    {
        // Door.Read returns null for ordinary text, which goes to the terminal. Event lines are
        // consumed here and never shown.
        List<string> shown = new(lines.Count);
        foreach (string line in lines)
        {
            DoorEvent? detail = Door.Read(line);
            if (detail == null) { shown.Add(line); continue; }

            switch (detail.Kind)
            {
                // A progress value of zero or less switches the bar to indeterminate. A positive
                // value is scaled by 100 and clamped to 2..100, so 0.42 shows 42 and 0.005 shows
                // 2.
                case "progress":
                    ProgressBar.IsIndeterminate = detail.Progress <= 0;
                    if (detail.Progress > 0)
                        ProgressBar.Value = Math.Max(2, Math.Min(100, detail.Progress * 100));
                    break;
                case "activity":
                    ShowActivity(detail.Activity);
                    break;
                case "finished":
                    // When several finished events arrive, the last one wins and is read by
                    // OnFinished.
                    _finish = detail;
                    break;
            }
        }

        AppendLines(_commandRun ? OnlyTheCommand(shown) : shown, true);
    }

    void ShowClock()
    {
        TimeSpan span = DateTime.Now - _started;
        // Under an hour the clock shows minutes and seconds, for example 75 s as 01:15; from an
        // hour on, 3725 s shows as 1:02:05.
        ClockText.Text = span.TotalHours >= 1 ? $@"{span:h\:mm\:ss}" : $@"{span:mm\:ss}";
        ClockText.Classes.Set("idle", false);
    }

    // Первое нажатие просит операцию остановиться самой. Если она не отвечает,
    // второе нажатие завершает процесс принудительно.
    void StopRun()
    {
        // The first press asks the run to stop. A second press acts only after _againTimer has set
        // _stopAgain; before that it is ignored.
        if (!_runner.Running) return;
        if (_stopAsked)
        {
            if (!_stopAgain) return;
            _stopAgain = false;
            // The kill timer is stopped first so that it cannot log a second forced-stop message.
            _killTimer?.Stop();
            ApplyBusy();
            AppendLines(["[GUI] " + Lang.T("СТОП нажат повторно: операция завершена принудительно")]);
            _runner.Stop();
            return;
        }

        _stopAsked = true;
        ApplyBusy();

        AppendLines(["[GUI] " + Lang.T("остановлено кнопкой СТОП: операция останавливается сама")]);
        SetStatus(Lang.F("{0}: останавливается…", _runName));
        // AskToStop returns a refusal text when the stop signal could not be written. Then there
        // is nothing to wait for, and the process is killed at once.
        string refuse = Door.AskToStop();
        if (refuse != null && refuse.Length > 0)
        {
            AppendLines(["[GUI] " + Lang.F("сигнал остановки не записан ({0}): операция завершена принудительно", refuse)]);
            _runner.Stop();
            return;
        }
        // If the run is still going after StopWaitSeconds, the kill timer ends it. Its Tick checks
        // _runner.Running because the run may already have ended.
        _killTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(StopWaitSeconds) };
        _killTimer.Tick += (_, _) =>
        {
            _killTimer?.Stop();
            if (!_runner.Running) return;   // ответ пришёл до таймера
            AppendLines(["[GUI] " + Lang.F("операция не остановилась за {0} с: завершена принудительно", StopWaitSeconds)]);
            _runner.Stop();
        };
        _killTimer.Start();
        // After 3 seconds the second press becomes possible, but only if the same stop is still
        // pending.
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

    void OnFinished(int code, bool stopped)
    {
        // Package results are collected only for pipeline runs. Command runs have no page values,
        // because Begin left _packageRunValues null for them.
        if (!_commandRun) TakePackageResults();
        _clock.Stop();
        _killTimer?.Stop();
        _againTimer?.Stop();
        ShowClock();

        // Precedence: the stopped flag first, then a non-empty outcome from the finished event,
        // then the exit code (130 stopped, 2 refused, 0 done, anything else failed). For example,
        // exit 1 with no event gives failed, and exit 0 with event outcome "failed" gives failed.
        string outcome = stopped ? "stopped"
            : _finish?.Outcome is { Length: > 0 } result ? result
            : code == 130 ? "stopped"
            : code == 2 ? "refused"
            : code == 0 ? "done" : "failed";

        // Any outcome string other than the three named ones, including one sent by the door,
        // shows as an error.
        var (label, tone) = outcome switch
        {
            "done"    => ("готово", "good"),
            "stopped" => ("остановлено", "warn"),
            "refused" => ("отказ", "bad"),
            _         => ("ошибка", "bad"),
        };
        _ansi.Reset();
        // The footer prints OK only for done and STOPPED only for stopped; refused and every other
        // outcome print FAILED.
        AppendLines([$"===== {(outcome == "done" ? "OK" : outcome == "stopped" ? "STOPPED" : "FAILED")}: {_runName} · {ClockText.Text} ====="]);
        // The finish message is printed only for failed or refused runs. For command runs, an
        // "exit code N" inside it is reduced to the localized code alone.
        if (_finish?.Message is { Length: > 0 } failure && outcome is "failed" or "refused")
        {
            Match found = _commandRun
                ? System.Text.RegularExpressions.Regex.Match(failure, "exit code (-?\\d+)")
                : System.Text.RegularExpressions.Match.Empty;
            AppendLines(["[ERR] " + (found.Success
                ? Lang.F("код выхода {0}", found.Groups[1].Value)
                : failure)]);
        }

        OutcomeText.Text = Upper(Lang.T(label));
        SetTone(OutcomeText, tone);
        ProgressBar.IsVisible = false;
        ShowActivity("", false);
        // Каждый запуск может тронуть диски
        ShowDrives();

        SetStatus(outcome switch
        {
            "done" => Lang.F("Готово: {0}", _runName),
            "stopped" => Lang.F("Остановлено: {0}", _runName),
            "refused" => Lang.F("{0}: отказ до начала - причина в терминале.", _runName),
            _ => Lang.F("{0}: ошибка - подробности в терминале.", _runName),
        });
        // После удачного запуска выпадающие списки могли устареть: такие страницы
        // отмечаются к пересборке, текущая пересобирается сразу.
        if (outcome == "done")
        {
            bool here = false;
            foreach (PageView view in _views.Values)
                if (view.Form.DropListsAfterRun())
                {
                    view.Stale = true;
                    here |= view == _view;
                }
            if (here) RebuildSoon();
        }
        // Runs before Close or NextCommand so that the buttons reflect the finished state.
        ApplyBusy();
        // _closeAfterRun is set when the user agreed to close during a run, and in that case the
        // queued next command is not started.
        if (_closeAfterRun) { Close(); return; }
        NextCommand();
    }

    // Перезапуск окна с правами администратора.
    void RestartElevated()
    {
        // A restart is refused while a run or a confirmation is in progress.
        if (_runner.Running || _asking)
        {
            SetStatus("Идёт операция: перезапустить окно с правами можно, когда она закончится.");
            return;
        }
        // A null start info means the window already has the rights, so nothing is done.
        System.Diagnostics.ProcessStartInfo? elevated = SystemInfo.ElevatedStart();
        if (elevated == null) return;                   // уже с правами - незачем

        SaveWindow();
        // The single-window lock is released before the start so the new process can take it. If
        // the start throws, the lock is taken back and this window stays open.
        OneWindow.Release();
        // The using only disposes the handle of the started process; it does not wait for it.
        try { using Process? started = Process.Start(elevated); }
        catch (Exception)
        {
            OneWindow.Retake();
            SetStatus("Окно осталось с обычными правами.");
            return;
        }
        Close();
    }

    /// <summary>
    /// A user-initiated close during a run is cancelled and turned into a question, unless the user
    /// already agreed. Other close reasons do not wait: the run is asked to stop, and StopForClose
    /// is called.
    /// </summary>
    void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Окно, закрытое при идущей операции, сначала спрашивает
        if (_runner.Running && e.CloseReason == WindowCloseReason.WindowClosing)
        {
            e.Cancel = true;
            if (!_closeAfterRun) AskToClose();
            return;
        }
        // Иначе операцию сначала просим остановиться самой
        if (_runner.Running)
        {
            Door.AskToStop();
            _runner.StopForClose();
        }
        SaveWindow();
        KeepCommand();
        // The session is dropped only when no process remains running.
        if (!_runner.Running) Paths.DropSession();
    }

    // Окно закроется, когда операция остановится, только если пользователь согласился
    async void AskToClose()
    {
        // _closeAsking keeps repeated close attempts from stacking dialogs.
        if (_closeAsking) return;
        _closeAsking = true;
        try
        {
            if (!await AskDialog.YesNo(this,
                "Закрыть окно и остановить операцию?",
                Lang.F("Идёт «{0}».", _runName) + "\n"
                    + Lang.T("Операция остановится сама в ближайшей безопасной точке. Окно закроется, когда она остановится."),
                "burn"))
                return;

            // За вопросом операция могла уже закончиться
            if (!_runner.Running) { Close(); return; }
            // From here on OnFinished closes the window, and StopRun starts the first, polite
            // stage of stopping.
            _closeAfterRun = true;
            StopRun();
        }
        finally
        {
            _closeAsking = false;
        }
    }

    // Лист настроек или сведений вместо разделов; повторное нажатие его закрывает.
    void ToggleSheet(string key)
    {
        // Pressing the key of the open sheet closes it, and any other key switches to that sheet.
        _sheet = _sheet == key ? "" : key;
        SheetSettings.IsChecked = _sheet == "settings";
        SheetAbout.IsChecked = _sheet == "about";
        bool open = _sheet.Length > 0;
        // The sections, rail and zones are hidden while a sheet is shown, and shown again when it
        // closes.
        SectionRow.IsVisible = NavigationRail.IsVisible = Zones.IsVisible = !open;
        SheetHost.IsVisible = open;
        FillSheet();
        if (!open) Shell.Focus();
    }

    void FillSheet()
    {
        // _into is reset so that Add writes to the sheet body until a card is opened.
        SheetBody.Children.Clear();
        _into = null;
        if (_sheet == "settings") FillSettings();
        else if (_sheet == "about") FillAbout();
        else return;
        // The sheet is built in Russian; for any other language Lang.Walk goes over the built
        // controls.
        if (Lang.Code != "ru") Lang.Walk(SheetBody);
        SnapToPixels();
    }

    /// <summary>
    /// Writes into the card opened by Open, or directly into the sheet body when no card is open.
    /// </summary>
    void Add(Control control) => (_into ?? SheetBody).Children.Add(control);

    /// <summary>
    /// Headings always go into the sheet body, even while a card is open.
    /// </summary>
    void Head(string text) =>
        SheetBody.Children.Add(new TextBlock
        {
            Text = text,
            FontWeight = FontWeight.SemiBold,
            FontSize = 16,
            Margin = new Avalonia.Thickness(0, 0, 0, 8),
        });

    (StackPanel, StackPanel) Columns()
    {
        // Two equal columns with a fixed 16-pixel gap between them. _into is cleared so content is
        // not added to a card from an earlier row.
        Grid grid = new() { ColumnDefinitions = new ColumnDefinitions("*,16,*") };
        StackPanel left = new() { Spacing = 10 };
        StackPanel right = new() { Spacing = 10 };
        Grid.SetColumn(right, 2);
        grid.Children.Add(left);
        grid.Children.Add(right);
        _into = null;
        SheetBody.Children.Add(grid);
        return (left, right);
    }

    StackPanel Below()
    {
        // A full-width area under the columns with a 10-pixel top margin; _into is cleared for the
        // same reason as in Columns.
        StackPanel below = new() { Margin = new Avalonia.Thickness(0, 10, 0, 0) };
        _into = null;
        SheetBody.Children.Add(below);
        return below;
    }

    // Карточка с заголовком в колонке; дальнейшие Add пишут в неё.
    void Open(Panel column, string title)
    {
        // Every Add after this call lands in the card body until Columns, Below or FillSheet
        // clears _into.
        StackPanel body = new() { Spacing = 2 };
        body.Children.Add(new TextBlock
        {
            Text = title,
            Classes = { "caption" },
            Margin = new Avalonia.Thickness(0, 0, 0, 4),
        });
        column.Children.Add(new Border { Classes = { "subcard" }, Child = body });
        _into = body;
    }

    void Note(string text) => Add(new TextBlock { Text = text, Classes = { "note" } });

    /// <summary>
    /// A key column of fixed width (130 by default) and a wrapping value column. The value is
    /// selectable so that it can be copied.
    /// </summary>
    void Pair(string key, string value, int keyWidth = 130)
    {
        Grid row = new() { ColumnDefinitions = new ColumnDefinitions($"{keyWidth},*") };
        row.Children.Add(new TextBlock
        {
            Text = key,
            Classes = { "caption" },
            VerticalAlignment = VerticalAlignment.Top,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0, 0, 10, 0),
        });
        SelectableTextBlock shown = new() { Text = value, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(shown, 1);
        row.Children.Add(shown);
        Add(row);
    }
}
