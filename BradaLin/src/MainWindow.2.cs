using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BradaLin.Controls;
using BradaLin.Core;
using BradaLin.Views;
using Brush = Avalonia.Media.IBrush;
using Ansi = BradaLin.Core.Ansi;
using Path = System.IO.Path;

namespace BradaLin;

/// <summary>The window: the service row, the grouped sections with their pages, the parameter
/// cards, the status bar and the terminal. Every chip, every card and every option is drawn from
/// the "about" the program sent, so this file only knows how to look at them, type them, fill them
/// and run what the user chose.</summary>
public partial class MainWindow : Window
{
    // ---- bring-up ---------------------------------------------------------------------------------

    private async Task StartUp()
    {
        if (!Door.Ready)
        {
            ShowNote(Door.Trouble);
            SetStatus("Движок программы недоступен.");
            return;
        }
        SetStatus("Читаю состав программы…");
        var (told, why) = await Door.Describe();
        if (told == null)
        {
            ShowNote(Lang.F("Дверь программы не ответила: {0}", why));
            SetStatus("Состав программы не прочитан.");
            return;
        }
        _told = told;
        // The store is built from the shared layout before any section or page is drawn.
        _store = new ValueStore(told.Layout.Shared);

        // The default target is applied before the sections are built.
        ApplyDefaultTarget();
        // An empty saved source means the program's input folder.
        _source = _settings.SourceFolder.Length > 0 ? _settings.SourceFolder : told.Paths.Input;
        SourceBox.Text = Paths.Short(_source);

        BuildService();
        BuildSections();
        SetStatus("Готово.");
    }

    private void ShowNote(string text)
    {
        CardsNote.Text = text;
        CardsNote.IsVisible = true;
    }

    // ---- the service row and the folder tools ------------------------------------------------------

    private void BuildService()
    {
        ServiceRow.Children.Clear();
        if (_told == null) return;
        foreach (var node in _told.Layout.Service)
        {
            var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            if (Icons.Glyph(node.Icon) != null) stack.Children.Add(Icons.Sign(node.Icon));
            stack.Children.Add(new TextBlock { Text = Upper(node.Name) });
            var button = new Button
            {
                Classes = { "small" },
                Content = stack,
                Margin = new Thickness(0, 0, 4, 0),
            };
            button.Classes.Set("burn", node.Tone == "burn");
            AutomationProperties.SetAutomationId(button, "run_" + node.Id);
            ToolTip.SetTip(button, TipOf(node));
            button.Click += (_, _) => Press(node);
            ServiceRow.Children.Add(button);
        }

        FolderTools.Children.Clear();
        foreach (var node in _told.Layout.Folders)
        {
            var button = new Button
            {
                Classes = { "tool" },
                Content = Icons.Sign(Icons.Glyph(node.Icon) != null ? node.Icon : "trash-2"),
                Margin = new Thickness(4, 0, 0, 0),
            };
            button.Classes.Set("burn", node.Tone == "burn");
            AutomationProperties.SetAutomationId(button, "run_" + node.Id);
            // The tooltip takes the paths as they are when the row is built.
            ToolTip.SetTip(button, TipOf(node) + "\n" + FolderLines());
            button.Click += (_, _) => Press(node);
            FolderTools.Children.Add(button);
        }
        // Applied after the buttons exist, since every one of them was just recreated.
        ApplyBusy();
    }

    private string FolderLines() =>
        _told == null ? "" : "input: " + _told.Paths.Input + "\noutput: " + _told.Paths.Output;

    private static string TipOf(Node node) =>
        node.Tip.Length > 0 ? node.Name + "\n" + node.Tip
        : node.About.Length > 0 ? node.Name + "\n" + node.About
        : node.Name;

    private void BuildSections()
    {
        SectionRow.Children.Clear();
        SectionRow.ColumnDefinitions.Clear();
        if (_told == null) return;
        foreach (var section in _told.Layout.Sections)
        {
            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, HorizontalAlignment = HorizontalAlignment.Center };
            if (Icons.Glyph(section.Icon) != null) header.Children.Add(Icons.Sign(section.Icon));
            header.Children.Add(new TextBlock { Classes = { "sectionname" }, Text = Upper(section.Name) });
            var inner = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { header } };
            if (section.Line.Length > 0)
                inner.Children.Add(new TextBlock { Classes = { "hint" }, Text = section.Line, TextTrimming = TextTrimming.CharacterEllipsis });

            var toggle = new ToggleButton
            {
                Classes = { "switch", "section" },
                Tag = section.Id,
                Content = inner,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinHeight = 46,
            };
            AutomationProperties.SetAutomationId(toggle, "section_" + section.Id);
            ToolTip.SetTip(toggle, section.Name + "\n" + section.Line);
            toggle.Click += (_, _) => SelectSection(section);
            // Star columns are separated by 6 px gap columns. Three sections give five columns,
            // with the toggles in columns 0, 2 and 4.
            if (SectionRow.ColumnDefinitions.Count > 0)
                SectionRow.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(6)));
            SectionRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            Grid.SetColumn(toggle, SectionRow.ColumnDefinitions.Count - 1);
            SectionRow.Children.Add(toggle);
        }
        // A rebuild keeps the section that was open, matched by id, and falls back to the first
        // one.
        var chosen = _told.Layout.Sections.FirstOrDefault(section => section.Id == _section?.Id)
                     ?? _told.Layout.Sections.FirstOrDefault();
        if (chosen != null) SelectSection(chosen);
    }

    private void SelectSection(Section section)
    {
        _section = section;
        foreach (var child in SectionRow.Children)
            if (child is ToggleButton button) button.IsChecked = (string?)button.Tag == section.Id;

        PageRow.Children.Clear();
        foreach (var page in section.Pages)
        {
            var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, HorizontalAlignment = HorizontalAlignment.Center };
            if (Icons.Glyph(page.Icon) != null) inner.Children.Add(Icons.Sign(page.Icon));
            inner.Children.Add(new TextBlock { Classes = { "sectionname" }, Text = Upper(page.Name), TextTrimming = TextTrimming.CharacterEllipsis });
            var toggle = new ToggleButton
            {
                Classes = { "switch", "section" },
                Tag = page.Id,
                Content = inner,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            AutomationProperties.SetAutomationId(toggle, "page_" + section.Id + "_" + page.Id);
            if (page.Line.Length > 0) ToolTip.SetTip(toggle, page.Name + "\n" + page.Line);
            toggle.Click += (_, _) => SelectPage(page);
            PageRow.Children.Add(toggle);
        }
        // The page row shows only when a section has more than one page.
        PageRow.IsVisible = section.Pages.Count > 1;

        // The page last opened in this section comes back. Otherwise the first page is chosen.
        var pick = section.Pages.FirstOrDefault(page =>
                       _lastPage.TryGetValue(section.Id, out var last) && last == page.Id)
                   ?? section.Pages.FirstOrDefault();
        if (pick != null) SelectPage(pick);
    }

    // ---- the places that launch reads ------------------------------------------------------------

    private void TakeTarget()
    {
        var raw = (TargetBox.Text ?? "").Trim().Trim('"');
        if (raw.Length == 0) raw = DefaultTarget();
        // Relative paths are taken from Paths.Root. On an invalid path _target keeps its old
        // value, and the box shows that.
        try { _target = Path.GetFullPath(Path.IsPathRooted(raw) ? raw : Path.Combine(Paths.Root, raw)); }
        catch { SetStatus("Путь не принят: в нём недопустимый знак."); }
        TargetBox.Text = Paths.Short(_target);
        ShowDrives();
    }

    private async Task PickTarget()
    {
        var picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Lang.T("Папка для загрузок"), AllowMultiple = false,
        });
        if (picked.Count == 0) return;
        var folder = picked[0].TryGetLocalPath();
        if (folder == null || folder.Length == 0) return;
        _target = folder;
        TargetBox.Text = Paths.Short(_target);
        ShowDrives();
    }

    private void TakeSource()
    {
        var raw = (SourceBox.Text ?? "").Trim().Trim('"');
        if (raw.Length == 0) raw = _told?.Paths.Input ?? "";
        // On failure the box goes back to the current source, since SetSource was not reached.
        try { SetSource(Path.GetFullPath(Path.IsPathRooted(raw) ? raw : Path.Combine(Paths.Root, raw))); }
        catch { SetStatus("Путь не принят: в нём недопустимый знак."); SourceBox.Text = Paths.Short(_source); }
    }

    private async Task PickSource()
    {
        var picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Lang.T("Папка-источник"), AllowMultiple = false,
        });
        if (picked.Count > 0 && picked[0].TryGetLocalPath() is { Length: > 0 } folder) SetSource(folder);
    }

    // ---- the source folder: a place in the scope bar, looked at without waiting for the disk --------

    /// <summary>Moves what the pages read. Every page that reads the source is marked for a
    /// rebuild, and the open one is rebuilt soon. The setting keeps the folder, or nothing when it
    /// is the program's own input folder.</summary>
    private void SetSource(string folder)
    {
        SourceBox.Text = Paths.Short(folder);
        // The box is always rewritten with the short form. An unchanged folder, compared without
        // case, stops here and does not mark pages stale or save again.
        if (string.Equals(folder, _source, StringComparison.OrdinalIgnoreCase)) return;
        _source = folder;
        var home = _told?.Paths.Input ?? "";
        // The program's own input folder is stored as empty, so a later start follows whatever
        // input the program reports.
        _settings.SourceFolder = string.Equals(folder, home, StringComparison.OrdinalIgnoreCase) ? "" : folder;
        _settings.Save();
        // Every page that reads the source is marked stale, but only the open one is rebuilt now.
        // The others rebuild when they are next shown.
        foreach (var view in _views.Values) if (view.Page.Source) view.Stale = true;
        if (_view is { Page.Source: true }) RebuildSoon();
        CheckSource();
    }

    /// <summary>Reports a folder that does not exist by its printed path. Moving the source
    /// costs nothing, so the mistake is said in the bar instead of blocking the press.</summary>
    private async void CheckSource()
    {
        var folder = _source;
        if (folder.Length == 0) return;
        // The disk is checked off the UI thread, and any error there counts as a missing folder.
        var exists = await Task.Run(() => { try { return Directory.Exists(folder); } catch { return false; } });
        // The result is dropped if the source moved while the check ran, so an old folder is never
        // reported.
        if (folder == _source && !exists) SetStatus(Lang.F("Папки-источника нет: {0}", folder));
    }

    /// <summary>Opens the source folder as it stands, from the bar: the folder does not have to
    /// exist to be named there. A path that the system cannot go to says so instead of failing
    /// silently.</summary>
    private async void OpenSource()
    {
        var folder = _source;
        // Unlike OpenFolder, this never creates the folder. A wrong source is only reported.
        if (!await Task.Run(() => { try { return Directory.Exists(folder); } catch { return false; } }))
        {
            SetStatus(Lang.F("Папки-источника нет: {0}", folder));
            return;
        }
        try { Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { folder }, UseShellExecute = false }); }
        catch (Exception error) { SetStatus(Lang.F("Папка не открылась: {0}", error.Message)); }
    }

    /// <summary>Opens a folder the program knows, creating it first so the press that wants it finds
    /// it there even when it does not exist yet.</summary>
    private void OpenFolder(string folder)
    {
        try
        {
            // The folder is created first so that explorer opens it even before the program has
            // made it.
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { folder }, UseShellExecute = false });
        }
        catch (Exception error) { SetStatus(Lang.F("Папка не открылась: {0}", error.Message)); }
    }

    // ---- the terminal ----------------------------------------------------------------------------

    /// <summary>Draws a burst of lines into the terminal and into the copy the clipboard holds.
    /// Lines go onto pages of a fixed size, each page filled with runs of one colour, and whole
    /// pages are dropped from the head once the terminal holds more than its limit.</summary>
    /// <param name="told">Whether the lines carry ANSI colours of their own to be read; otherwise
    /// each line is given the tone its text calls for.</param>
    private void AppendLines(IReadOnlyList<string> lines, bool told = false)
    {
        if (lines.Count == 0) return;
        // The terminal counts as following when a scroll is already posted or the view is within
        // 40 px of the bottom. Without the posted check, a second burst arriving before the first
        // scroll ran would stop following.
        var followed = _scrollPosted || LogScroll.Offset.Y + LogScroll.Viewport.Height >= LogScroll.Extent.Height - 40;
        var painted = new List<(string, Hue)>[lines.Count];
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            // Only the colour-stripped text comes back in line, so the clipboard copy holds no
            // escape codes.
            if (told) painted[i] = _ansi.Read(lines[i], out line);
            else
            {
                painted[i] = new List<(string, Hue)>();
                if (line.Length > 0)
                    painted[i].Add((line, new Hue(LogTones.Key(LogTones.Of(line)), null, false, false)));
            }
            _logAll.Append(line).Append("\r\n");
        }
        // Once over the limit, the copy loses its first 4,000,000 characters, pushed forward to
        // just after the next line break so it still starts on a whole line. If no break follows,
        // the whole copy is removed.
        if (_logAll.Length > LogAllLimit)
        {
            var cut = 4_000_000;
            while (cut < _logAll.Length && _logAll[cut - 1] != '\n') cut++;
            _logAll.Remove(0, cut);
        }
        // Every line of the burst goes into the copy, but only its last LogLimit lines are drawn.
        // Earlier ones would be dropped again at once.
        var start = Math.Max(0, lines.Count - LogLimit);
        _logShown += lines.Count - start;
        var pages = LogPages.Children;
        while (start < lines.Count)
        {
            // A new page is opened when there is none or the last one already holds PageLines
            // lines. The remainder of the burst continues on it.
            if (_pageLines.Count == 0 || _pageLines[^1] >= PageLines)
            {
                pages.Add(new BradaLin.Controls.LogPage { TextWrapping = TextWrapping.Wrap });
                _pageLines.Add(0);
                _pageRuns.Add(0);
            }
            var fill = _pageLines[^1];
            var take = Math.Min(PageLines - fill, lines.Count - start);
            var added = new List<Inline>();
            var piece = new StringBuilder();
            var kind = new Hue("LogPlain", null, false, false);
            void Close()
            {
                if (piece.Length == 0) return;
                var run = new Run(piece.ToString()) { Foreground = Ansi.Brush(kind) };
                if (kind.Bold) run.FontWeight = FontWeight.Bold;
                if (kind.Underline) run.TextDecorations = TextDecorations.Underline;
                added.Add(run);
                _logRuns.Add((run, kind));
                piece.Clear();
            }
            for (var i = 0; i < take; i++)
            {
                // Lines on a page are joined by '\n' inside the runs, so only the very first line
                // of a page gets no break in front.
                if (fill + i > 0) piece.Append('\n');
                foreach (var (shown, asked) in painted[start + i])
                {
                    // A run ends only where the colour changes. A page holds as few runs as its
                    // colours allow.
                    if (asked != kind) Close();
                    kind = asked;
                    piece.Append(shown);
                }
            }
            Close();
            var box = (BradaLin.Controls.LogPage)pages[^1];
            (box.Inlines ??= new InlineCollection()).AddRange(added);
            _pageLines[^1] = fill + take;
            _pageRuns[^1] += added.Count;
            start += take;
        }
        // Whole pages are dropped from the head while the lines after them still reach the limit;
        // the last page is never dropped.
        var drop = 0;
        var runs = 0;
        // For example, with LogLimit 1000, pages of 400, 400 and 300 lines and _logShown 1100:
        // 1100 - 400 = 700 is under 1000, so nothing is dropped.
        while (drop < _pageLines.Count - 1 && _logShown - _pageLines[drop] >= LogLimit)
        {
            _logShown -= _pageLines[drop];
            runs += _pageRuns[drop++];
        }
        // _logRuns is in page order and _pageRuns counts each page's runs, so the first runs
        // entries are exactly those of the dropped pages.
        if (drop > 0) { pages.RemoveRange(0, drop); _pageLines.RemoveRange(0, drop); _pageRuns.RemoveRange(0, drop); _logRuns.RemoveRange(0, runs); }
        if (!followed || _scrollPosted) return;
        // One follow for the whole burst, after it is drawn.
        _scrollPosted = true;
        // Posted at Background priority so the new pages are laid out before the scroll reaches
        // the end.
        Dispatcher.UIThread.Post(() => { _scrollPosted = false; LogScroll.ScrollToEnd(); }, DispatcherPriority.Background);
    }

    /// <summary>Clears what the terminal shows and what the copy holds.</summary>
    private void ClearLog()
    {
        LogPages.Children.Clear();
        _pageLines.Clear();
        _pageRuns.Clear();
        _logRuns.Clear();
        _logAll.Clear();
        _logShown = 0;
        // The colour reader keeps its state while a run is still writing, so a colour opened
        // before the clear carries on.
        if (!_runner.Running) _ansi.Reset();
    }

    /// <summary>Repaints the terminal's themed runs after the theme changes, without a re-render:
    /// runs that carry a colour of their own keep it.</summary>
    private void Recolour()
    {
        foreach (var (run, kind) in _logRuns)
            if (kind.Own == null) run.Foreground = App.Ink(kind.Key);
        if (ActivityRow.IsVisible) ShowActivity(_activity, true);
    }

    /// <summary>Copies the whole terminal text with one button press.</summary>
    private async void CopyLog()
    {
        if (_logAll.Length == 0 || Clipboard is not { } cb) return;
        try { await cb.SetTextAsync(_logAll.ToString()); Toast.Show(this, Lang.T("Терминал скопирован.")); }
        catch (Exception error) { SetStatus(Lang.F("Буфер обмена не принял текст: {0}", error.Message)); }
    }

    private void ToggleWide()
    {
        _wide = !_wide;
        if (LeftZone.Parent is Grid grid)
        {
            LeftZone.IsVisible = !_wide;
            grid.ColumnDefinitions[0].Width = _wide ? new GridLength(0) : GridLength.Star;
            grid.ColumnDefinitions[2].Width = _wide ? GridLength.Star : new GridLength(560);
        }
        if (WideLogButton.Content is Avalonia.Controls.Shapes.Path path) path.Data = Icons.Glyph(_wide ? "minimize-2" : "maximize-2");
    }

    private void SaveWindow()
    {
        // Only the normal size is kept, so a maximized or minimized window does not overwrite it.
        if (WindowState != WindowState.Normal) return;
        _settings.Width = Width;
        _settings.Height = Height;
        _settings.Save();
    }

    /// <summary>The key a page is saved under, for a caller that has only the page.</summary>
    private static string KeyOf(Page page) => ValueStore.KeyOf(page);
}
