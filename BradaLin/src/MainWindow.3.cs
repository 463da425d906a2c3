/*
 * Builds the card views of the main window's pages, shows them, and starts a node's action when
 * its button is pressed. Each page gets one cached PageView, made by ViewOf, whose ScrollViewer
 * stays in PageHost and is hidden until shown. SelectPage makes a view current and rebuilds it if
 * it is stale, and Show moves the shared action bar, bands and search box over to it. Changes mark
 * views stale through Outdated, and RebuildSoon folds them into one posted rebuild of the current
 * view. Press runs its checks, MayRun and an optional prompt before calling Begin, while ApplyBusy
 * switches the run buttons on and off around these steps.
 */
using System.Diagnostics;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using BradaLin.Core;
using BradaLin.Views;
using Page = BradaLin.Core.Page;

namespace BradaLin;

public partial class MainWindow : Window
{
    /// <summary>Вид страницы: создаётся один раз и дальше только перестраивается.</summary>
    private PageView ViewOf(Page page)
    {
        // Views are keyed by KeyOf(page), so a repeat call returns the cached view and does not
        // add its Root to PageHost a second time.
        if (_views.TryGetValue(KeyOf(page), out PageView? existing))
            return existing;

        StackPanel cards = new StackPanel { Margin = new Thickness(10, 10, 10, 4), Spacing = 8 };
        ScrollViewer root = new ScrollViewer
        {
            Content = cards,
            IsVisible = false,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        // The form's change callback captures this variable, which is set once the view exists
        // below; the ! relies on the callback not being invoked before that.
        PageView? view = null;
        Form form = new Form(_store.Of(page), () => Outdated(view!))
        {
            CardPressed = PressCard,
            VersionPressed = PressVersion,
            Grown = CentreWords,
            Folders = () => (Door.SourceOf(page, _source), _target)
        };

        view = new PageView { Page = page, Form = form, Root = root, Cards = cards };
        PageHost.Children.Add(root);
        return _views[KeyOf(page)] = view;
    }

    /// <summary>Переключатель вариантов страницы над полосами; при одном варианте его нет.</summary>
    private Control? WithChoices(PageView view, Control? bands)
    {
        Page page = view.Page;
        // With fewer than two choices no switch is made, and the bands are returned unchanged,
        // possibly null.
        if (page.Choices.Count < 2)
            return bands;

        Grid row = new Grid();
        foreach (Choice choice in page.Choices)
        {
            ToggleButton button = new ToggleButton
            {
                Classes = { "switch", "section" },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                IsChecked = choice.Id == page.Chosen,
                Content = new TextBlock
                {
                    Classes = { "sectionname" },
                    Text = Upper(choice.Name),
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            };
            // A null section gives an empty segment in the id, as in "choice__page_choice".
            AutomationProperties.SetAutomationId(button, $"choice_{page.Section?.Id}_{page.Id}_{choice.Id}");
            if (choice.Tip.Length > 0)
                ToolTip.SetTip(button, choice.Name + "\n" + choice.Tip);

            string id = choice.Id;
            button.Click += (_, _) =>
            {
                // A ToggleButton unchecks itself on click, so clicking the already chosen variant
                // only restores its checked state.
                if (page.Chosen == id)
                {
                    button.IsChecked = true;
                    return;
                }
                // Only a successful change reopens the page's values and marks the view stale; the
                // rebuild recreates these buttons with IsChecked taken from page.Chosen.
                if (!page.Choose(id))
                    return;
                _store.Open(page);
                Outdated(view);
            };

            // A 6-pixel gap column comes before every button except the first, so three choices
            // give star, 6, star, 6, star, with the buttons in columns 0, 2 and 4.
            if (row.ColumnDefinitions.Count > 0)
                row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(6)));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            Grid.SetColumn(button, row.ColumnDefinitions.Count - 1);
            row.Children.Add(button);
        }

        // Without bands the switch row stands alone; otherwise it is stacked above the bands.
        if (bands == null)
            return row;

        StackPanel stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(row);
        stack.Children.Add(bands);
        return stack;
    }

    /// <summary>
    /// Only the visible view is rebuilt at once; other stale views wait until SelectPage shows
    /// them.
    /// </summary>
    private void Outdated(PageView view)
    {
        view.Stale = true;
        if (view == _view)
            RebuildSoon();
    }

    private void SelectPage(Page page)
    {
        // The last page of each section is remembered in _lastPage by section id.
        _page = page;
        Section? section = page.Section;
        if (section != null)
            _lastPage[section.Id] = page.Id;

        // Page tabs carry their page id in Tag, and only the matching tab is checked.
        foreach (Control control in PageRow.Children)
            if (control is ToggleButton toggle)
                toggle.IsChecked = (string?)toggle.Tag == page.Id;

        PageView view = ViewOf(page);
        _view = view;
        _store.Open(page);
        // Dropping expired lists counts as a change, so the view must be rebuilt before it is
        // shown.
        if (view.Form.DropExpiredLists())
            view.Stale = true;
        if (view.Stale)
            Build(view, false);
        Show(view);
    }

    private void Show(PageView view)
    {
        CardsNote.IsVisible = false;
        // All views share PageHost; only the given view's root is made visible.
        foreach (PageView other in _views.Values)
            other.Root.IsVisible = other == view;

        // The action bar is shared by all pages and is refilled from this view's bar buttons.
        ActionButtons.Children.Clear();
        foreach (Button button in view.BarButtons)
            ActionButtons.Children.Add(button);
        ActionTitle.Text = view.BarTitle;
        ActionReset.IsVisible = view.ResetFields.Count > 0;
        ActionBar.IsVisible = view.HasBar;

        PageSearchBox.IsVisible = view.Page.Filter;
        // The box text is written only when it differs from the form's query.
        if (view.Page.Filter && (PageSearchBox.Text ?? "") != view.Form.PageQuery)
            PageSearchBox.Text = view.Form.PageQuery;

        // The source is checked only when the source bar goes from hidden to shown.
        if (view.Page.Source && !SourceBar.IsVisible)
            CheckSource();
        SourceBar.IsVisible = view.Page.Source;

        BandHost.Content = view.Bands;
        BandHost.IsVisible = view.Bands != null;
        PageBar.IsVisible = PageRow.IsVisible || BandHost.IsVisible;

        ApplyBusy();
        CentreWords();
    }

    /// <summary>Перестройка текущей страницы одним проходом, с сохранением прокрутки.</summary>
    private void RebuildSoon()
    {
        // The flag folds several Outdated calls made before the dispatcher runs into a single
        // rebuild.
        if (_rebuildPosted)
            return;
        _rebuildPosted = true;

        Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared before building, so changes made during the build can post
            // another rebuild.
            _rebuildPosted = false;
            // _view is read when the posted work runs, so the rebuild targets whichever page is
            // current then.
            PageView? view = _view;
            if (view == null)
                return;

            Vector offset = view.Root.Offset;
            // Being scrolled down by at least one pixel asks for a whole, non-lazy build, so the
            // saved offset can be reached again; at the top the build stays lazy.
            Build(view, offset.Y >= 1);
            Show(view);
            // The offset is restored at Loaded priority, after the new cards have been laid out.
            Dispatcher.UIThread.Post(() => view.Root.Offset = offset, DispatcherPriority.Loaded);
        });
    }

    private void ResetFields(PageView view, List<Field> fields)
    {
        _store.Of(view.Page).Reset(fields);
        Outdated(view);
    }

    private void OutdateAll(bool lists)
    {
        // Every view is marked stale, lists are also dropped when asked, and only the current view
        // is rebuilt now.
        foreach (PageView view in _views.Values)
        {
            if (lists)
                view.Form.DropLists();
            view.Stale = true;
        }
        if (_view != null)
            RebuildSoon();
    }

    private void ForgetPages()
    {
        // Forms are detached and the cache is cleared, so the next SelectPage creates its view
        // from scratch.
        foreach (PageView view in _views.Values)
            view.Form.Detach();
        _views.Clear();
        _view = null;
        PageHost.Children.Clear();
        ActionButtons.Children.Clear();
    }

    /// <summary>Строит карточки страницы. Узлы без полей собираются в общие блоки кнопок.</summary>
    private void Build(PageView view, bool whole)
    {
        Stopwatch watch = Stopwatch.StartNew();
        Page page = view.Page;

        // All per-build state is reset first, because Card and RunButton fill it again.
        view.Form.Forget();
        view.Form.Lazy = !whole;
        view.Cards.Children.Clear();
        view.RunButtons.Clear();
        view.BarButtons.Clear();
        view.ResetFields = new List<Field>();
        view.HasBar = false;
        view.BarTitle = "";
        view.Bands = null;

        // Only cards with fields or guests count here; if exactly one exists, that host is passed
        // as alone and gets the shared action bar.
        List<(Node, List<Node>)> filled = page.Cards()
            .Where(card => card.Item1.Fields.Count > 0 || card.Item2.Count > 0)
            .ToList();
        Node? alone = filled.Count == 1 ? filled[0].Item1 : null;

        Dictionary<string, WrapPanel> blocks = new Dictionary<string, WrapPanel>();
        // Nodes with no fields and no guests become buttons grouped into block cards by BlockName,
        // falling back to the page name, so two such nodes with the same name share one card.
        foreach ((Node host, List<Node> guests) in page.Cards())
        {
            if (host.Fields.Count > 0 || guests.Count > 0)
            {
                view.Cards.Children.Add(Card(view, host, guests, host == alone));
                continue;
            }

            string blockName = host.BlockName.Length > 0 ? host.BlockName : page.Name;
            if (!blocks.TryGetValue(blockName, out WrapPanel? block))
            {
                block = new WrapPanel { Orientation = Orientation.Horizontal };
                blocks[blockName] = block;

                StackPanel body = new StackPanel();
                body.Children.Add(new TextBlock
                {
                    Classes = { "blockname" },
                    Text = blockName,
                    Margin = new Thickness(0, 0, 0, 8)
                });
                body.Children.Add(block);
                view.Cards.Children.Add(new Border
                {
                    Classes = { "card" },
                    Padding = new Thickness(10, 8, 8, 4),
                    Child = body
                });
            }
            block.Children.Add(RunButton(view, host, true));
        }

        // Unknown field kinds are written to the log once, then cleared so the next build does not
        // repeat them.
        if (view.Form.Unknown.Count > 0)
        {
            AppendLines(new[] { Lang.F("[GUI] поля неизвестного вида не показаны: {0}", string.Join("; ", view.Form.Unknown)) }, false);
            view.Form.Unknown.Clear();
        }

        // Built texts are in Russian and are walked for translation when another language is set.
        if (Lang.Code != "ru")
            Lang.Walk(view.Cards);

        view.Stale = false;
        // Lazy is set back to true whatever whole was, for later form work.
        view.Form.Lazy = true;
        _builtIn = watch.Elapsed.TotalMilliseconds;
    }

    private void CentreWords()
    {
        Dispatcher.UIThread.Post(() => PixelGrid.Adopt(this), DispatcherPriority.Loaded);
    }

    /// <summary>Карточка узла: заголовок, кнопки запуска, сброс и поля.
    /// Единственная карточка страницы отдаёт заголовок и кнопки в общую панель действий.</summary>
    private Control Card(PageView view, Node host, List<Node> guests, bool alone)
    {
        // Fields of the two button kinds are left out of the list the reset button restores.
        List<Field> fields = host.Fields
            .Where(field => field.Kind is not ("profile_buttons" or "toggle_buttons"))
            .ToList();
        string title = host.BlockName.Length > 0 ? host.BlockName : view.Page.Name;

        List<Button> buttons = new List<Button>();
        // Guests come before the host; a node with a VisibleWhen condition is dropped when the
        // form says it is not in sight.
        foreach (Node node in guests.Append(host))
        {
            Dictionary<string, JsonElement>? visibleWhen = node.VisibleWhen;
            if (visibleWhen != null)
            {
                view.Form.Shapes(visibleWhen.Keys);
                if (!view.Form.InSight(visibleWhen))
                    continue;
            }
            buttons.Add(RunButton(view, node, false));
        }
        // OrderBy is stable, so non-fill buttons come first, each group keeping its earlier order.
        buttons = buttons.OrderBy(button => button.Classes.Contains("fill") ? 1 : 0).ToList();

        Control? bands = null;
        // Form.Build also hands back the bands control, which stays null when the host has no
        // fields.
        Control? body = host.Fields.Count > 0 ? view.Form.Build(host, out bands) : null;

        // The single card gives its title, buttons, reset fields and bands to the page's action
        // bar and returns only its body, or an empty Border.
        if (alone)
        {
            view.Bands = WithChoices(view, bands);
            view.HasBar = true;
            view.BarTitle = Upper(title);
            view.BarButtons.AddRange(buttons);
            view.ResetFields = fields;
            return body ?? new Border();
        }

        Button reset = new Button
        {
            Classes = { "tool" },
            Content = Icons.Sign("undo-2"),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(reset, Lang.T("К умолчаниям: вернуть поля этой карточки к значениям программы."));
        reset.Click += (_, _) => ResetFields(view, fields);
        // The reset button is hidden when the card has no resettable fields.
        reset.IsVisible = fields.Count > 0;

        WrapPanel runs = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        foreach (Button button in buttons)
            runs.Children.Add(button);

        // Columns: title (Auto), run buttons right-aligned in the star column, reset (Auto).
        Grid head = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 0, 0, body == null ? 0 : 7)
        };
        head.Children.Add(new TextBlock { Classes = { "blockname" }, Text = title });
        Grid.SetColumn(runs, 1);
        head.Children.Add(runs);
        Grid.SetColumn(reset, 2);
        head.Children.Add(reset);

        StackPanel stack = new StackPanel();
        stack.Children.Add(head);
        if (bands != null)
        {
            bands.Margin = new Thickness(0, 0, 0, 7);
            stack.Children.Add(bands);
        }
        if (body != null)
            stack.Children.Add(body);

        return new Border
        {
            Classes = { "card" },
            Padding = new Thickness(10, 8, 8, 6),
            Child = stack
        };
    }

    private Button RunButton(PageView view, Node node, bool inBlock)
    {
        StackPanel content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        if (Icons.Glyph(node.Icon) != null)
            content.Children.Add(Icons.Sign(node.Icon));
        content.Children.Add(new TextBlock { Text = Upper(node.Name) });

        Button button = new Button
        {
            Tag = node,
            Classes = { "step" },
            Content = content,
            Height = 30,
            MinHeight = 30,
            Margin = inBlock ? new Thickness(0, 0, 4, 4) : new Thickness(4, 0, 0, 0)
        };
        // Run and burn tones and primary nodes get the filled style, which also moves them last in
        // Card.
        button.Classes.Set("fill", node.Tone is "run" or "burn" || node.Primary);
        button.Classes.Set("burn", node.Tone == "burn");
        AutomationProperties.SetAutomationId(button, "run_" + node.Id);
        ToolTip.SetTip(button, TipOf(node));
        button.Click += (_, _) => Press(node);

        // Registering the button lets ApplyBusy enable or disable it.
        view.RunButtons.Add(button);
        return button;
    }

    /// <summary>Пока идёт операция или открыт вопрос, кнопки запуска выключены.</summary>
    private void ApplyBusy()
    {
        // Buttons are free only when nothing runs, no dialog is open, _told is loaded and Door is
        // ready.
        bool free = !_runner.Running && !_asking && _told != null && Door.Ready;

        PageView? view = _view;
        if (view != null)
            foreach (Button button in view.RunButtons)
                button.IsEnabled = free;

        foreach (Control control in ServiceRow.Children.Concat(FolderTools.Children))
            if (control is Button button)
                button.IsEnabled = free;

        StopButton.IsVisible = _runner.Running;
        // Stop stays enabled while running unless a stop was already asked and _stopAgain is
        // false.
        StopButton.IsEnabled = _runner.Running && (!_stopAsked || _stopAgain);
    }

    private static string PathName(Node node)
    {
        Page? page = node.Page;
        Section? section = page?.Section;
        // The full section → page → node path is used only when both page and section exist.
        if (page == null || section == null)
            return node.Name;
        return $"{section.Name} → {page.Name} → {node.Name}";
    }

    private async void Press(Node node)
    {
        // Non-running nodes and presses during a dialog are ignored without a status message.
        if (!node.Runs || _asking)
            return;
        if (_runner.Running)
        {
            SetStatus("Идёт другая операция.");
            return;
        }
        if (_told == null || !Door.Ready)
            return;

        Shell.Focus();

        // Nodes in the folders layout run with an empty source and target, and their confirmation
        // text gets FolderLines.
        bool folders = _told.Layout.Folders.Contains(node);
        string target = folders ? "" : _target;
        string source = folders ? "" : Door.SourceOf(node.Page, _source);
        Values store = _store.Of(node.Page);
        string values = store.ForDoor(node);
        Dictionary<string, string> changed = store.ChangedOf(node);

        // Minimum selections are checked with the form's visibility test; with no current view,
        // every field counts as visible.
        Field? tooFew = store.TooFew(node, field => _view?.Form.InSight(field) ?? true);
        if (tooFew != null)
        {
            SetStatus(Lang.F("«{0}»: отметьте не меньше {1}.", Form.NameOf(tooFew), tooFew.MinSelected));
            return;
        }

        if (!await MayRun(node, values, source, target, folders ? FolderLines() : ""))
            return;

        string? answer = null;
        if (node.Prompt.Length > 0)
        {
            answer = await PromptDialog.Ask(this, node.Asks);
            if (answer == null)
            {
                SetStatus("Отменено.");
                return;
            }
            // Another run may have started while the prompt was open, so the runner is checked
            // again.
            if (_runner.Running)
                return;
        }

        Begin(node, target, values, changed, null, source, answer, false);
    }

    /// <summary>Проверка перед запуском: разрешение помощника и подтверждение опасных шагов.</summary>
    private async Task<bool> MayRun(Node node, string values, string source, string target, string more = "")
    {
        // _asking blocks Press and disables the buttons while the gate and dialogs are open;
        // finally always clears it.
        _asking = true;
        ApplyBusy();
        try
        {
            if (node.Gated)
            {
                SetStatus("Проверяю, можно ли запускать…");
                string refusal = await Door.Gate(node.Id, values, source, target);
                if (refusal.Length > 0)
                {
                    SetStatus(refusal);
                    await AskDialog.Ok(this, PathName(node), refusal);
                    return false;
                }
            }

            if (node.Dangerous)
            {
                string text = node.Tip.Length > 0 ? node.Tip : node.About;
                if (more.Length > 0)
                    text = text + "\n" + more;
                if (!await AskDialog.YesNo(this, Lang.F("Выполнить «{0}»?", PathName(node)), text, node.Tone == "burn" ? "burn" : ""))
                {
                    SetStatus("Отменено.");
                    return false;
                }
            }

            // Returns false if another run began during the awaits, or if the window is hidden and
            // _standing is false.
            return !_runner.Running && (IsVisible || _standing);
        }
        finally
        {
            _asking = false;
            ApplyBusy();
        }
    }
}
