/*
 * Builds the main window's navigation and log from the program description that StartUp asks Door
 * for. The service buttons, folder tool buttons, section switches and page switches are all
 * generated from that layout, and choosing a section rebuilds the page row and reopens its
 * remembered or first page. Typed or picked target and source folders are made absolute against
 * Paths.Root and refresh the drive display. A source change is saved to settings and marks
 * source-dependent page views stale. Output lines become coloured runs spread over capped log
 * pages, a bounded plain-text copy is kept, and Recolour re-applies theme brushes to the stored
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BradaLin.Controls;
using BradaLin.Core;
using BradaLin.Views;

namespace BradaLin
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The system drive line is always shown. A second line appears only when the target's root
        /// is a local drive other than the system drive. For example, system "C:\" with target
        /// "D:\Games" gives root "D:\", so that drive is shown. UNC roots (two leading
        /// backslashes), an empty target or a root that cannot be read pass null, which hides the
        /// line.
        /// </summary>
        private void ShowDrives()
        {
            bool russian = Lang.Code == "ru";
            string system = SystemInfo.SystemDrive;
            Tell(_systemDrive, SystemInfo.Drive(system, russian, false));

            string root = "";
            try
            {
                // Any exception leaves root empty, which simply hides the target drive line
                // instead of failing the refresh.
                root = _target.Length > 0 ? Path.GetPathRoot(_target) ?? "" : "";
            }
            catch
            {
            }

            // The comparison ignores case, so "c:\" and "C:\" count as the same drive.
            bool other = root.Length > 0
                && !root.StartsWith("\\\\")
                && !string.Equals(root, system, StringComparison.OrdinalIgnoreCase);
            Tell(_targetDrive, other ? SystemInfo.Drive(root, russian, true) : null);
            SnapToPixels();
        }

        private static string Upper(string text)
        {
            return text.ToUpper(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Callers pass the untranslated message, and Lang.T is applied here before display.
        /// </summary>
        private void SetStatus(string text)
        {
            StatusText.Text = Lang.T(text);
        }

        /// <summary>
        /// Each failure path returns before _told is set. BuildService and BuildSections return
        /// early while _told is null, so the window is left with empty rows and a visible note.
        /// </summary>
        private async Task StartUp()
        {
            if (!Door.Ready)
            {
                ShowNote(Door.Trouble);
                SetStatus("Движок программы недоступен.");
                return;
            }

            SetStatus("Читаю состав программы…");
            var (told, error) = await Door.Describe();
            if (told == null)
            {
                ShowNote(Lang.F("Дверь программы не ответила: {0}", new object[] { error }));
                SetStatus("Состав программы не прочитан.");
                return;
            }

            _told = told;
            _store = new ValueStore(told.Layout.Shared);
            ApplyDefaultTarget();
            // A non-empty saved folder wins; otherwise the program's input path is used. SetSource
            // stores an empty setting whenever the chosen folder equals that input path.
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

        /// <summary>
        /// Both rows are cleared before refilling, so calling this again does not duplicate
        /// buttons. Each click lambda captures its own node from the foreach and hands it to Press.
        /// </summary>
        private void BuildService()
        {
            ServiceRow.Children.Clear();
            if (_told == null)
                return;

            foreach (Node node in _told.Layout.Service)
            {
                StackPanel face = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                // The icon is added only when Icons knows the glyph, so an unknown icon leaves a
                // text-only button.
                if (Icons.Glyph(node.Icon) != null)
                    face.Children.Add(Icons.Sign(node.Icon));
                face.Children.Add(new TextBlock { Text = Upper(node.Name) });

                Button button = new Button();
                button.Classes.Add("small");
                button.Content = face;
                button.Margin = new Thickness(0, 0, 4, 0);
                button.Classes.Set("burn", node.Tone == "burn");
                AutomationProperties.SetAutomationId(button, "run_" + node.Id);
                ToolTip.SetTip(button, TipOf(node));
                button.Click += (object _, RoutedEventArgs _) => Press(node);
                ServiceRow.Children.Add(button);
            }

            FolderTools.Children.Clear();
            foreach (Node node in _told.Layout.Folders)
            {
                Button button = new Button();
                button.Classes.Add("tool");
                // Folder tools have no text label, so an unknown glyph falls back to the trash-2
                // sign to keep the button visible.
                button.Content = Icons.Sign(Icons.Glyph(node.Icon) != null ? node.Icon : "trash-2");
                button.Margin = new Thickness(4, 0, 0, 0);
                button.Classes.Set("burn", node.Tone == "burn");
                AutomationProperties.SetAutomationId(button, "run_" + node.Id);
                // The tooltip adds the current input and output paths under the node's own tip.
                ToolTip.SetTip(button, TipOf(node) + "\n" + FolderLines());
                button.Click += (object _, RoutedEventArgs _) => Press(node);
                FolderTools.Children.Add(button);
            }

            ApplyBusy();
        }

        /// <summary>
        /// Returns an empty string until the program has been described.
        /// </summary>
        private string FolderLines()
        {
            if (_told == null)
                return "";
            return "input: " + _told.Paths.Input + "\noutput: " + _told.Paths.Output;
        }

        /// <summary>
        /// Tip takes priority over About. When both are empty the tooltip is just the name.
        /// </summary>
        private static string TipOf(Node node)
        {
            if (node.Tip.Length > 0)
                return node.Name + "\n" + node.Tip;
            if (node.About.Length > 0)
                return node.Name + "\n" + node.About;
            return node.Name;
        }

        /// <summary>
        /// Sections share one grid row as equal star columns with 6-pixel gap columns between them.
        /// Three sections give star, 6, star, 6, star, and the buttons land in columns 0, 2 and 4.
        /// </summary>
        private void BuildSections()
        {
            SectionRow.Children.Clear();
            SectionRow.ColumnDefinitions.Clear();
            if (_told == null)
                return;

            foreach (Section section in _told.Layout.Sections)
            {
                ToggleButton button = new ToggleButton();
                button.Classes.Add("switch");
                button.Tag = section.Id;
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
                button.MinHeight = 32;
                button.Height = 32;
                button.Margin = new Thickness(0);

                string icon = section.Id switch
                {
                    "winget" => "package",
                    "windows" => "app-window",
                    "media" => "play",
                    "system" => "settings",
                    "drivers" => "hard-drive",
                    "hardware" => "cpu",
                    _ => "layers",
                };

                StackPanel face = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                face.Children.Add(Hairline.Icon(icon, button));
                face.Children.Add(NavName(section.Name));
                button.Content = face;

                AutomationProperties.SetName(button, section.Name);
                AutomationProperties.SetAutomationId(button, "section_" + section.Id);
                ToolTip.SetTip(button, section.Name + "\n" + section.Line);
                button.Click += (object _, RoutedEventArgs _) => SelectSection(section);

                // A gap column is added only before the second and later buttons, so no gap
                // appears at the edges.
                if (SectionRow.ColumnDefinitions.Count > 0)
                    SectionRow.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(6)));
                SectionRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                Grid.SetColumn(button, SectionRow.ColumnDefinitions.Count - 1);
                SectionRow.Children.Add(button);
            }

            // The current section is kept across rebuilds by matching its id; otherwise the first
            // section is used. With no sections nothing is selected.
            Section chosen = _told.Layout.Sections.FirstOrDefault(section => section.Id == _section?.Id)
                ?? _told.Layout.Sections.FirstOrDefault();
            if (chosen != null)
                SelectSection(chosen);
        }

        /// <summary>
        /// A ToggleButton flips its own IsChecked on click. The loop below resets every switch from
        /// its Tag, so exactly the chosen section stays checked, even when an already checked one
        /// is clicked again.
        /// </summary>
        private void SelectSection(Section section)
        {
            _section = section;
            if (section.Id == "winget")
                ReadPackageInventory(false);

            foreach (Control child in SectionRow.Children)
            {
                if (child is ToggleButton toggle)
                    toggle.IsChecked = (string)toggle.Tag == section.Id;
            }

            // The page switches are rebuilt from scratch for each section.
            PageRow.Children.Clear();
            foreach (Page page in section.Pages)
            {
                ToggleButton button = new ToggleButton();
                button.Classes.Add("switch");
                button.Tag = page.Id;
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
                button.Height = 32;
                button.MinHeight = 32;
                button.Margin = new Thickness(0);
                button.Padding = new Thickness(5, 0);

                // The icon is tried in order: a 16-pixel brand mark, then a known glyph, then the
                // layers hairline icon.
                Control mark = Icons.Brand(page.Icon, 16);
                if (mark == null)
                {
                    mark = Icons.Glyph(page.Icon) != null
                        ? Icons.Sign(page.Icon)
                        : Hairline.Icon("layers", button);
                }

                // The name must stay at index 1 of this grid, because UpdateRail hides
                // face.Children[1] in compact mode.
                Grid face = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 6 };
                TextBlock name = NavName(page.Name);
                Grid.SetColumn(name, 1);
                face.Children.Add(mark);
                face.Children.Add(name);
                button.Content = face;

                AutomationProperties.SetName(button, page.Name);
                AutomationProperties.SetAutomationId(button, "page_" + section.Id + "_" + page.Id);
                ToolTip.SetTip(button, page.Line.Length > 0 ? page.Name + "\n" + page.Line : page.Name);
                button.Click += (object _, RoutedEventArgs _) => SelectPage(page);
                PageRow.Children.Add(button);
            }

            // UpdateRail runs after the new page buttons exist, so they get the current compact
            // layout straight away.
            UpdateRail();

            // The page last opened in this section, looked up by section id in _lastPage, is
            // reopened; failing that, the first page opens.
            Page chosen = section.Pages.FirstOrDefault(page =>
                    _lastPage.TryGetValue(section.Id, out string last) && last == page.Id)
                ?? section.Pages.FirstOrDefault();
            if (chosen != null)
                SelectPage(chosen);
        }

        private static TextBlock NavName(string name)
        {
            TextBlock text = new TextBlock { Text = Upper(name) };
            text.Classes.Add("sectionname");
            text.VerticalAlignment = VerticalAlignment.Center;
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            return text;
        }

        /// <summary>
        /// The working area is in device pixels, so it is divided by the scaling to get window
        /// units. At 1920×1040 and scaling 1.5 the limits become 1264 and about 651. The `!(Scaling
        /// &gt; 0)` test also rejects NaN.
        /// </summary>
        private void FitToScreen()
        {
            var screen = Screens.Primary;
            if (screen == null || !(screen.Scaling > 0))
                return;

            Width = Math.Min(Width, screen.WorkingArea.Width / screen.Scaling - 16);
            Height = Math.Min(Height, screen.WorkingArea.Height / screen.Scaling - 42);
            // Minimum sizes are lowered so they never exceed the fitted size.
            MinWidth = Math.Min(MinWidth, Width);
            MinHeight = Math.Min(MinHeight, Height);
        }

        private void UpdateRail()
        {
            // The rail goes compact either when the setting asks for it or when the window is
            // narrower than 1160.
            bool compact = _settings.CompactNavigation || Width < 1160;

            // Per-button layout is applied on every call, because SelectSection creates fresh
            // buttons that have not been styled yet.
            foreach (ToggleButton button in PageRow.Children.OfType<ToggleButton>())
            {
                if (button.Content is Grid face)
                {
                    face.Children[1].IsVisible = !compact;
                    face.ColumnSpacing = compact ? 0 : 6;
                    button.HorizontalContentAlignment = compact ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
                }
            }

            // The rail width, toggle icon and tooltip change only when the compact state actually
            // flips.
            if (_compactNav == compact)
                return;

            _compactNav = compact;
            NavigationRail.Width = compact ? 52 : 158;
            RailToggle.Content = Hairline.Icon(compact ? "chevron-right" : "chevron-left", null);
            string tip = Lang.T(compact ? "Развернуть боковую панель" : "Свернуть боковую панель");
            ToolTip.SetTip(RailToggle, tip);
            AutomationProperties.SetName(RailToggle, tip);
        }

        private void TakeTarget()
        {
            // Surrounding whitespace and quotes are stripped, so a pasted "D:\Downloads" in quotes
            // is accepted.
            string text = (TargetBox.Text ?? "").Trim().Trim('"');
            if (text.Length == 0)
                text = DefaultTarget();

            try
            {
                // A relative entry is resolved against Paths.Root; for example "Downloads" becomes
                // Paths.Root plus Downloads. If this throws, _target keeps its old value, and the
                // box is reset to it below.
                _target = Path.GetFullPath(Path.IsPathRooted(text) ? text : Path.Combine(Paths.Root, text));
            }
            catch
            {
                SetStatus("Путь не принят: в нём недопустимый знак.");
            }

            TargetBox.Text = Paths.Short(_target);
            ShowDrives();
        }

        private async Task PickTarget()
        {
            FolderPickerOpenOptions options = new FolderPickerOpenOptions
            {
                Title = Lang.T("Папка для загрузок"),
                AllowMultiple = false,
            };
            IReadOnlyList<IStorageFolder> picked = await StorageProvider.OpenFolderPickerAsync(options);
            // A cancelled picker returns an empty list and changes nothing.
            if (picked.Count == 0)
                return;

            // Folders without a local path are ignored.
            string folder = picked[0].TryGetLocalPath();
            if (string.IsNullOrEmpty(folder))
                return;

            _target = folder;
            TargetBox.Text = Paths.Short(_target);
            ShowDrives();
        }

        private void TakeSource()
        {
            string text = (SourceBox.Text ?? "").Trim().Trim('"');
            // With no description loaded, an empty box resolves to Paths.Root itself, because
            // Path.Combine with an empty second part returns the root unchanged.
            if (text.Length == 0)
                text = _told?.Paths.Input ?? "";

            try
            {
                SetSource(Path.GetFullPath(Path.IsPathRooted(text) ? text : Path.Combine(Paths.Root, text)));
            }
            catch
            {
                SetStatus("Путь не принят: в нём недопустимый знак.");
                SourceBox.Text = Paths.Short(_source);
            }
        }

        private async Task PickSource()
        {
            FolderPickerOpenOptions options = new FolderPickerOpenOptions
            {
                Title = Lang.T("Папка-источник"),
                AllowMultiple = false,
            };
            IReadOnlyList<IStorageFolder> picked = await StorageProvider.OpenFolderPickerAsync(options);
            if (picked.Count > 0)
            {
                string folder = picked[0].TryGetLocalPath();
                if (!string.IsNullOrEmpty(folder))
                    SetSource(folder);
            }
        }

        /// <summary>
        /// The box is always refreshed. A folder equal to the current one, ignoring case, returns
        /// before anything is saved, marked stale or checked.
        /// </summary>
        private void SetSource(string folder)
        {
            SourceBox.Text = Paths.Short(folder);
            if (string.Equals(folder, _source, StringComparison.OrdinalIgnoreCase))
                return;

            _source = folder;
            _settings.SourceFolder = string.Equals(folder, _told?.Paths.Input ?? "", StringComparison.OrdinalIgnoreCase)
                ? ""
                : folder;
            _settings.Save();

            // Every cached view of a source-dependent page is marked stale, but only the one
            // currently shown is rebuilt here.
            foreach (PageView view in _views.Values)
            {
                if (view.Page.Source)
                    view.Stale = true;
            }

            if (_view?.Page?.Source == true)
                RebuildSoon();
            CheckSource();
        }

        /// <summary>
        /// The existence check runs off the UI thread. After the await, folder is compared with
        /// _source, so a late result for an earlier folder is not reported once the source has
        /// changed.
        /// </summary>
        private async void CheckSource()
        {
            string folder = _source;
            if (folder.Length == 0)
                return;

            bool exists = await Task.Run(() =>
            {
                try
                {
                    return Directory.Exists(folder);
                }
                catch
                {
                    return false;
                }
            });

            if (folder == _source && !exists)
                SetStatus(Lang.F("Папки-источника нет: {0}", new object[] { folder }));
        }

        private async void OpenSource()
        {
            string folder = _source;
            // A missing folder is reported in the status line instead of starting Explorer.
            bool exists = await Task.Run(() =>
            {
                try
                {
                    return Directory.Exists(folder);
                }
                catch
                {
                    return false;
                }
            });

            if (!exists)
            {
                SetStatus(Lang.F("Папки-источника нет: {0}", new object[] { folder }));
                return;
            }

            try
            {
                // ArgumentList with shell execute off passes the folder as one argument, so paths
                // with spaces need no quoting.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe")
                {
                    ArgumentList = { folder },
                    UseShellExecute = false,
                });
            }
            catch (Exception ex)
            {
                SetStatus(Lang.F("Папка не открылась: {0}", new object[] { ex.Message }));
            }
        }

        private void OpenFolder(string folder)
        {
            try
            {
                // The folder is created first, so Explorer can open it even if it did not exist
                // yet. An existing folder is left as it is.
                Directory.CreateDirectory(folder);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe")
                {
                    ArgumentList = { folder },
                    UseShellExecute = false,
                });
            }
            catch (Exception ex)
            {
                SetStatus(Lang.F("Папка не открылась: {0}", new object[] { ex.Message }));
            }
        }

        private void AppendLines(IReadOnlyList<string> lines, bool told = false)
        {
            if (lines.Count == 0)
                return;

            // Whether to follow is decided before new content changes the extent. The log sticks
            // to the bottom when the view is within 40 pixels of the end or a scroll is already
            // pending.
            bool follow = _scrollPosted
                || LogScroll.Offset.Y + LogScroll.Viewport.Height >= LogScroll.Extent.Height - 40;

            // Split every line into coloured pieces and keep the plain text for the full log.
            List<(string, Hue)>[] parts = new List<(string, Hue)>[lines.Count];
            for (int index = 0; index < lines.Count; index++)
            {
                string plain = lines[index];
                if (told)
                {
                    // Lines from the engine go through the ANSI reader, which returns coloured
                    // parts and the plain text. Other lines become a single part coloured by
                    // LogTones, and an empty one gives no parts but still takes a line.
                    parts[index] = _ansi.Read(lines[index], out plain);
                }
                else
                {
                    parts[index] = new List<(string, Hue)>();
                    if (plain.Length > 0)
                        parts[index].Add((plain, new Hue(LogTones.Key(LogTones.Of(plain)), null, false, false)));
                }
                _logAll.Append(plain).Append("\r\n");
            }

            // The plain copy loses at least its first 4,000,000 characters. The cut then moves
            // forward to just past the next newline, so the buffer always starts on a whole line.
            // With no newline left, everything is removed.
            if (_logAll.Length > LogAllLimit)
            {
                int cut = 4000000;
                while (cut < _logAll.Length && _logAll[cut - 1] != '\n')
                    cut++;
                _logAll.Remove(0, cut);
            }

            // Only the last LogLimit lines of an oversized batch are rendered; the earlier ones
            // survive only in the plain copy. _logShown counts rendered lines only.
            int next = Math.Max(0, lines.Count - LogLimit);
            _logShown += lines.Count - next;
            var pages = LogPages.Children;

            while (next < lines.Count)
            {
                // A new page starts when there is none yet or when the last one is full.
                if (_pageLines.Count == 0 || _pageLines[^1] >= PageLines)
                {
                    pages.Add(new LogPage { TextWrapping = TextWrapping.Wrap });
                    _pageLines.Add(0);
                    _pageRuns.Add(0);
                }

                int used = _pageLines[^1];
                // take fills the rest of the last page without running past the batch. With
                // PageLines at 100, 70 lines already used and 80 left in the batch, take is 30,
                // and the other 50 go onto a new page on the next pass.
                int take = Math.Min(PageLines - used, lines.Count - next);
                List<Inline> added = new List<Inline>();
                StringBuilder piece = new StringBuilder();
                // Each pass starts from the plain hue, so a page's first run is never merged with
                // the previous page's runs.
                Hue kind = new Hue("LogPlain", null, false, false);

                void Close()
                {
                    if (piece.Length == 0)
                        return;

                    Run run = new Run(piece.ToString()) { Foreground = Ansi.Brush(kind) };
                    if (kind.Bold)
                        run.FontWeight = FontWeight.Bold;
                    if (kind.Underline)
                        run.TextDecorations = TextDecorations.Underline;
                    added.Add(run);
                    // Each run is also recorded with its Hue so Recolour can repaint it later.
                    _logRuns.Add((run, kind));
                    piece.Clear();
                }

                for (int offset = 0; offset < take; offset++)
                {
                    // A newline goes before every line except the first on a page, so pages do not
                    // begin with a blank line.
                    if (used + offset > 0)
                        piece.Append('\n');
                    foreach (var (text, hue) in parts[next + offset])
                    {
                        // Consecutive parts with an equal Hue are merged into one Run; a change of
                        // hue flushes the current piece.
                        if (hue != kind)
                            Close();
                        kind = hue;
                        piece.Append(text);
                    }
                }
                Close();

                LogPage page = (LogPage)pages[pages.Count - 1];
                (page.Inlines ??= new InlineCollection()).AddRange(added);
                _pageLines[^1] = used + take;
                _pageRuns[^1] += added.Count;
                next += take;
            }

            int dropped = 0;
            int runs = 0;
            // Oldest whole pages are dropped while the remaining lines would still reach LogLimit,
            // and the last page is never dropped. With 1,150 lines shown, a limit of 1,000 and
            // 100-line pages, one page goes (1,050 left); the next test gives 950, so it stops.
            while (dropped < _pageLines.Count - 1 && _logShown - _pageLines[dropped] >= LogLimit)
            {
                _logShown -= _pageLines[dropped];
                runs += _pageRuns[dropped];
                dropped++;
            }
            if (dropped > 0)
            {
                pages.RemoveRange(0, dropped);
                _pageLines.RemoveRange(0, dropped);
                _pageRuns.RemoveRange(0, dropped);
                // _logRuns is in page order, so the first runs entries are exactly those of the
                // dropped pages.
                _logRuns.RemoveRange(0, runs);
            }

            // The scroll is posted at background priority so it runs after the new inlines are
            // laid out. _scrollPosted merges several quick batches into one scroll.
            if (!follow || _scrollPosted)
                return;

            _scrollPosted = true;
            Dispatcher.UIThread.Post(() =>
            {
                _scrollPosted = false;
                LogScroll.ScrollToEnd();
            }, DispatcherPriority.Background);
        }

        private void ClearLog()
        {
            LogPages.Children.Clear();
            _pageLines.Clear();
            _pageRuns.Clear();
            _logRuns.Clear();
            _logAll.Clear();
            _logShown = 0;
            // The ANSI reader's state is kept while a run is in progress, so colour that continues
            // across lines is not lost mid-output.
            if (!_runner.Running)
                _ansi.Reset();
        }

        /// <summary>
        /// Runs with an explicit colour of their own keep it. The others take the theme brush for
        /// their key again, which lets a theme change repaint the log without rebuilding it.
        /// </summary>
        private void Recolour()
        {
            foreach (var (run, hue) in _logRuns)
            {
                if (!hue.Own.HasValue)
                    run.Foreground = App.Ink(hue.Key);
            }

            if (ActivityRow.IsVisible)
                ShowActivity(_activity, true);
        }
    }
}
