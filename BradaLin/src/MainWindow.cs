/*
 * Builds, caches and shows one scrollable view per page inside PageHost, and keeps the action bar,
 * band area and source bar in step with whichever view is current. Views are marked stale when
 * their data changes. Only the current one is rebuilt at once, through a single posted dispatcher
 * callback. The others are rebuilt when they are next selected. The package inventory used by the
 * forms comes from Core.Door.Packages and is mirrored into a JSON cache file so that a fresh start
 * has data before the first query. The file also holds the log-to-clipboard copy, the wide-log
 * toggle and saving of the window size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using BradaLin.Core;
using BradaLin.Views;

namespace BradaLin;

public partial class MainWindow : Window
{
    /// <summary>
    /// Does nothing when the log is empty or no clipboard is available. Because the method is async
    /// void, a clipboard failure is caught here and shown in the status line instead of escaping.
    /// </summary>
    async void CopyLog()
    {
        if (_logAll.Length == 0 || Clipboard is not { } clipboard) return;
        try { await clipboard.SetTextAsync(_logAll.ToString()); Toast.Show(this, Lang.T("Терминал скопирован.")); }
        catch (Exception ex) { SetStatus(Lang.F("Буфер обмена не принял текст: {0}", ex.Message)); }
    }
    // Скрыть левую зону и отдать Логу почти всё окно.
    void ToggleWide()
    {
        _wide = !_wide;
        // Columns are only rearranged when LeftZone sits directly in a Grid. In wide mode the left
        // column shrinks to zero and the log column takes the star. Otherwise the left column
        // takes the star and the log column returns to a fixed 360.
        if (LeftZone.Parent is Grid cols)
        {
            LeftZone.IsVisible = !_wide;
            cols.ColumnDefinitions[0].Width = _wide ? new GridLength(0d) : GridLength.Star;
            cols.ColumnDefinitions[2].Width = _wide ? GridLength.Star : new GridLength(360d);
        }
        if (WideLogButton.Content is Avalonia.Controls.Shapes.Path arrows) arrows.Data = Icons.Glyph(_wide ? "minimize-2" : "maximize-2");
    }
    void SaveWindow()
    {
        // Sizes are stored only in the Normal state, so a maximized or minimized window does not
        // overwrite the remembered size.
        if (WindowState != WindowState.Normal) return;
        _settings.Width = Width; _settings.Height = Height; _settings.Save();
    }

    /// <summary>
    /// Only one read runs at a time. A call made during a read only records whether it was forced,
    /// and that request is replayed as a single forced read when the current read finishes.
    /// </summary>
    async System.Threading.Tasks.Task ReadPackageInventory(bool force = false)
    {
        if (_readingPackages) { _readPackagesAgain |= force; return; }
        string cache = Path.Combine(Paths.Runtime, "package-inventory.json");
        // The cache file is read at most once per window. Its write time becomes _packageChecked,
        // so a cache written one minute ago makes the next non-forced call return without
        // querying.
        if (!_loadedPackageCache)
        {
            _loadedPackageCache = true;
            try
            {
                var snapshot = JsonSerializer.Deserialize<Core.Door.PackageState[]>(File.ReadAllText(cache));
                if (snapshot != null) { _packageInventory = IndexPackages(snapshot); _packageChecked = File.GetLastWriteTimeUtc(cache); }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        }
        // Non-forced calls skip the query while the last check is under two minutes old.
        if (!force && DateTime.UtcNow - _packageChecked < TimeSpan.FromMinutes(2)) return;
        _readingPackages = true;
        try
        {
            IReadOnlyList<Core.Door.PackageState>? packages = await Core.Door.Packages();
            // A null result leaves both the old inventory and its timestamp in place, so the next
            // call queries again.
            if (packages == null) return;
            _packageChecked = DateTime.UtcNow;
            _packageInventory = IndexPackages(packages);
            // Every cached view may show package state, so all are marked stale. Only the current
            // view in the winget section is rebuilt right away; the rest rebuild when selected.
            foreach (var cached in _views.Values) cached.Stale = true;
            if (_view != null && _section?.Id == "winget") RebuildSoon();
            try
            {
                Directory.CreateDirectory(Paths.Runtime);
                // Writing to a temporary file and then moving it over the cache means a reader
                // never sees a half-written file. Write failures only cost the cache.
                string temp = cache + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(packages));
                File.Move(temp, cache, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        finally
        {
            // The finally block clears the busy flag even if the query throws, so later calls are
            // not blocked for good.
            _readingPackages = false;
            if (_readPackagesAgain)
            {
                _readPackagesAgain = false;
                _ = ReadPackageInventory(true);
            }
        }
    }

    /// <summary>A run from a page may have installed or fetched packages, so the inventory is read again.</summary>
    void TakePackageResults()
    {
        // Clearing _packageRunValues first means repeated calls after one run trigger just one
        // forced read.
        if (_packageRunValues == null) return;
        _packageRunValues = null;
        _ = ReadPackageInventory(true);
    }

    /// <summary>
    /// Ids are compared ignoring case, and duplicates keep their first entry. For example,
    /// "Git.Git" followed by "git.git" yields one entry holding the first.
    /// </summary>
    static Dictionary<string, Core.Door.PackageState> IndexPackages(IEnumerable<Core.Door.PackageState> packages)
        => packages.GroupBy(package => package.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

    static string KeyOf(Page page) => ValueStore.KeyOf(page);

    /// <summary>
    /// Returns the cached view for the page's key. Otherwise it creates a hidden ScrollViewer, adds
    /// it to PageHost and caches the new view. The Form callback reads view only when it runs,
    /// which is after view has been assigned below.
    /// </summary>
    PageView ViewOf(Page page)
    {
        if (_views.TryGetValue(KeyOf(page), out var cached)) return cached;
        var cards = new StackPanel { Margin = new Thickness(10, 10, 10, 4), Spacing = 8 };
        var root = new ScrollViewer { Content = cards, IsVisible = false,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        PageView? view = null;
        var form = new Form(_store.Of(page), () => Outdated(view!))
        {
            CardPressed = (kind, option) => PressCard(kind, option),
            VersionPressed = (kind, id, option, field) => PressVersion(kind, id, option, field),
            Grown = SnapToPixels,
            Folders = () => (Core.Door.SourceOf(page, _source), _target),
            PackageState = id => _packageInventory.GetValueOrDefault(id),
        };
        view = new PageView { Page = page, Form = form, Root = root, Cards = cards };
        PageHost.Children.Add(root);
        return _views[KeyOf(page)] = view;
    }

    Control? WithChoices(PageView view, Control? bands)
    {
        var page = view.Page;
        // With fewer than two choices there is nothing to switch between, so the bands pass
        // through unchanged.
        if (page.Choices.Count < 2) return bands;
        // Равные ленты во всю ширину.
        var grid = new Grid();
        foreach (var choice in page.Choices)
        {
            var words = NavName(choice.Name);
            var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
            if (Icons.Brand(choice.Icon, 16) is { } mark) inner.Children.Add(mark);
            inner.Children.Add(words);
            var button = new ToggleButton { Classes = { "switch", "section" }, HorizontalAlignment = HorizontalAlignment.Stretch,
                IsChecked = choice.Id == page.Chosen, Content = inner };
            AutomationProperties.SetName(button, choice.Name);
            AutomationProperties.SetAutomationId(button, $"choice_{page.Section?.Id}_{page.Id}_{choice.Id}");
            if (choice.Tip.Length > 0) ToolTip.SetTip(button, choice.Name + "\n" + choice.Tip);
            var value = choice.Id;
            button.Click += (_, _) =>
            {
                // Pressing the already chosen choice would uncheck the toggle, so its check is
                // restored instead. A successful change reopens the store for the page and marks
                // the view for rebuild.
                if (page.Chosen == value) { button.IsChecked = true; return; }
                if (!page.Choose(value)) return;
                _store.Open(page); Outdated(view);
            };
            // A 6-pixel gap column goes between choices. Three choices give columns star, 6, star,
            // 6, star, with the buttons in columns 0, 2 and 4.
            if (grid.ColumnDefinitions.Count > 0) grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(6)));
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            Grid.SetColumn(button, grid.ColumnDefinitions.Count - 1);
            grid.Children.Add(button);
        }
        if (bands == null) return grid;
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(grid); stack.Children.Add(bands);
        return stack;
    }

    // ---- страницы ----

    void Outdated(PageView view)
    {
        // A view that is not current only gets the flag and is rebuilt later by SelectPage.
        view.Stale = true;
        if (ReferenceEquals(view, _view)) RebuildSoon();
    }

    void SelectPage(Page page)
    {
        _page = page;
        // The page is remembered per section, and the tab whose Tag equals the page id is the only
        // one left checked.
        if (page.Section != null) _lastPage[page.Section.Id] = page.Id;
        foreach (Control child in PageRow.Children)
            if (child is ToggleButton tab) tab.IsChecked = (string?)tab.Tag == page.Id;
        var view = _view = ViewOf(page);
        _store.Open(page);
        // A view whose lists have expired is rebuilt even if nothing else changed.
        if (view.Form.DropExpiredLists()) view.Stale = true;
        if (view.Stale) Build(view, false);
        Show(view);
    }

    void Show(PageView view)
    {
        CardsNote.IsVisible = false;
        // Every view's root stays in PageHost. Switching pages only flips visibility, and the bar
        // contents are copied from the chosen view.
        foreach (var other in _views.Values) other.Root.IsVisible = ReferenceEquals(other, view);
        ActionButtons.Children.Clear();
        foreach (var button in view.BarButtons) ActionButtons.Children.Add(button);
        ActionTitle.Text = view.BarTitle;
        ActionReset.IsVisible = view.ResetFields.Count > 0;
        ActionBar.IsVisible = view.HasBar;
        PageSearchBox.IsVisible = view.Page.Filter;
        if (view.Page.Filter && (PageSearchBox.Text ?? "") != view.Form.PageQuery)
            PageSearchBox.Text = view.Form.PageQuery;
        // CheckSource runs only when the source bar goes from hidden to shown, not on every Show.
        if (view.Page.Source && !SourceBar.IsVisible) CheckSource();
        SourceBar.IsVisible = view.Page.Source;
        BandHost.Content = view.Bands;
        BandHost.IsVisible = view.Bands != null;
        PageBar.IsVisible = BandHost.IsVisible;
        ApplyBusy();
        SnapToPixels();
    }

    void RebuildSoon()
    {
        // Any number of requests before the posted callback runs result in one rebuild.
        if (_rebuildPosted) return;
        _rebuildPosted = true;
        Dispatcher.UIThread.Post(() =>
        {
            _rebuildPosted = false;
            var view = _view;
            if (view == null) return;
            var scroll = view.Root.Offset;
            // A scrolled view is built whole, so content exists at the old offset. The offset is
            // restored at Loaded priority, after layout has run.
            Build(view, whole: scroll.Y >= 1);
            Show(view);
            Dispatcher.UIThread.Post(() => view.Root.Offset = scroll, DispatcherPriority.Loaded);
        });
    }

    void ResetFields(PageView view, List<Field> fields)
    {
        _store.Of(view.Page).Reset(fields);
        Outdated(view);
    }

    void OutdateAll(bool lists)
    {
        foreach (var view in _views.Values)
        {
            if (lists) view.Form.DropLists();
            view.Stale = true;
        }
        if (_view != null) RebuildSoon();
    }

    void ForgetPages()
    {
        // Forms are detached before the cache and host children are cleared. The next SelectPage
        // then creates fresh views.
        foreach (var view in _views.Values) view.Form.Detach();
        _views.Clear(); _view = null; PageHost.Children.Clear(); ActionButtons.Children.Clear();
    }

    void Build(PageView view, bool whole)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var page = view.Page;
        view.Form.Forget();
        // During the build, Lazy follows the whole flag. It is set back to true at the end for
        // later changes.
        view.Form.Lazy = !whole;
        view.Cards.Children.Clear(); view.RunButtons.Clear(); view.BarButtons.Clear(); view.ResetFields = [];
        view.HasBar = false; view.BarTitle = ""; view.Bands = null;
        var filled = page.Cards().Where(card => card.Item1.Fields.Count > 0 || card.Item2.Count > 0).ToList();
        // When exactly one card has fields or guests, that card is drawn into the shared action
        // bar instead of a bordered card.
        var sole = filled.Count == 1 ? filled[0].Item1 : null;
        var blocks = new Dictionary<string, WrapPanel>();
        foreach (var (host, guests) in page.Cards())
        {
            if (host.Fields.Count > 0 || guests.Count > 0) view.Cards.Children.Add(Card(view, host, guests, ReferenceEquals(host, sole)));
            else
            {
                // Cards with no fields and no guests become plain run buttons. They are grouped
                // into one ribbon per block name, with the page name used when the block name is
                // empty.
                var blockName = host.BlockName.Length > 0 ? host.BlockName : page.Name;
                if (!blocks.TryGetValue(blockName, out var ribbon))
                {
                    blocks[blockName] = ribbon = new WrapPanel { Orientation = Orientation.Horizontal };
                    view.Cards.Children.Add(new Border { Classes = { "card" }, Padding = new Thickness(10, 8, 8, 4),
                        Child = new StackPanel { Children = { new TextBlock { Classes = { "blockname" }, Text = blockName, Margin = new Thickness(0, 0, 0, 8) }, ribbon } } });
                }
                ribbon.Children.Add(RunButton(view, host, true));
            }
        }
        // Field kinds the form could not show are reported once to the log, then cleared so a
        // rebuild does not repeat them.
        if (view.Form.Unknown.Count > 0) { AppendLines([Lang.F("[GUI] поля неизвестного вида не показаны: {0}", string.Join("; ", view.Form.Unknown))], false); view.Form.Unknown.Clear(); }
        if (Lang.Code != "ru") Lang.Walk(view.Cards);
        view.Stale = false; view.Form.Lazy = true; _builtIn = stopwatch.Elapsed.TotalMilliseconds;
    }

    void SnapToPixels() => Dispatcher.UIThread.Post(() => PixelGrid.Adopt(this), DispatcherPriority.Loaded);

    Control Card(PageView view, Node host, List<Node> guests, bool alone)
    {
        // Button-style field kinds are left out of the fields that the reset button restores.
        var fields = host.Fields.Where(field => field.Kind is not ("profile_buttons" or "toggle_buttons")).ToList();
        var blockName = host.BlockName.Length > 0 ? host.BlockName : view.Page.Name;
        var buttons = new List<Button>();
        // Guest buttons come first and the host's last. A node whose VisibleWhen condition is not
        // met gets no button.
        foreach (var node in guests.Append(host))
        {
            if (node.VisibleWhen is { } when)
            {
                view.Form.Shapes(when.Keys);
                if (!view.Form.InSight(when)) continue;
            }
            buttons.Add(RunButton(view, node, false));
        }
        // The stable sort moves buttons with the fill class to the end and keeps the order among
        // the rest.
        buttons = buttons.OrderBy(button => button.Classes.Contains("fill") ? 1 : 0).ToList();
        Control? bands = null;
        var body = host.Fields.Count > 0 ? view.Form.Build(host, out bands) : null;
        if (alone)
        {
            view.Bands = WithChoices(view, bands); view.HasBar = true; view.BarTitle = Upper(blockName);
            view.BarButtons.AddRange(buttons); view.ResetFields = fields;
            // In the single-card case the fields live in the bands and bar, so an empty border
            // stands in when there is no body.
            return body ?? new Border();
        }
        var reset = new Button { Classes = { "tool" }, Content = Icons.Sign("undo-2"), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(reset, Lang.T("К умолчаниям: вернуть поля этой карточки к значениям программы."));
        reset.Click += (_, _) =>
        {
            ResetFields(view, fields);
        };
        reset.IsVisible = fields.Count > 0;
        var ribbon = new WrapPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        foreach (var button in buttons) ribbon.Children.Add(button);
        // The header grid puts the name, the button ribbon and the reset button in three columns.
        // A gap is added under the header only when a body follows.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 0, 0, body != null ? 7 : 0) };
        grid.Children.Add(new TextBlock { Classes = { "blockname" }, Text = blockName });
        Grid.SetColumn(ribbon, 1); grid.Children.Add(ribbon);
        Grid.SetColumn(reset, 2); grid.Children.Add(reset);
        var block = new StackPanel { Children = { grid } };
        if (bands != null) { bands.Margin = new Thickness(0, 0, 0, 7); block.Children.Add(bands); }
        if (body != null) block.Children.Add(body);
        return new Border { Classes = { "card" }, Padding = new Thickness(10, 8, 8, 6), Child = block };
    }
}
