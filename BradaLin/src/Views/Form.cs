/*
 * Builds the Avalonia controls for one node's fields and keeps them in step with a shared Values
 * store. Build sorts visible fields into groups and runs of kinds, then hands each field to a
 * builder: switch rows, bands, dropdowns, tick-card blocks, preset buttons, and text or number
 * boxes. Each builder writes user input back through _values.Set and registers a repaint through
 * Watch, which the Values.Changed handler replays by field id. Ids passed to Shapes trigger the
 * whole-screen rebuild callback instead of a repaint. Dynamic option lists are fetched
 * asynchronously through Door.Options, at most two at a time, cached in a ListMemory under a key
 * built from the node, the field, its dependency values and the source folder, and every finished
 * fetch triggers a rebuild.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using BradaLin.Core;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Path = Avalonia.Controls.Shapes.Path;

namespace BradaLin.Views;

/// <summary>
/// One instance outlives several builds of the same screen: painters, shaping ids and sifters pile
/// up across Build calls until Forget clears them, while the list cache, per-field queries and
/// carried preset picks persist until dropped explicitly.
/// </summary>
public sealed class Form
{
    /// <summary>
    /// The check-mark path drawn inside every tick box built by TickBox, parsed once and shared.
    /// </summary>
    private static readonly Geometry Tick = Geometry.Parse("M 1.5,5 L 4,7.5 L 8.5,2.5");
    private readonly Values _values;
    private readonly Action _rebuild;
    /// <summary>
    /// The exact delegate the constructor subscribed, kept so Detach can unsubscribe that same
    /// instance.
    /// </summary>
    private readonly Action<string> _heard;
    /// <summary>
    /// Repaint actions per field id, filled by Watch; one id can own several, for example a tick
    /// block registers both its tick sync and its counter.
    /// </summary>
    private readonly Dictionary<string, List<Action>> _painters = [];
    /// <summary>
    /// Field ids whose change must rebuild the whole screen rather than repaint, collected by
    /// Shapes from visibility conditions and dynamic dependencies.
    /// </summary>
    private readonly HashSet<string> _shaping = [];
    private readonly ListMemory _lists = new();
    /// <summary>
    /// Keys of dynamic lists with a request in flight; OptionsOf starts Ask only when adding a key
    /// here succeeds, so one key is asked once at a time.
    /// </summary>
    private readonly HashSet<string> _asking = [];
    /// <summary>
    /// Lets at most two Door.Options calls run together; further Ask calls wait in WaitAsync.
    /// </summary>
    private readonly SemaphoreSlim _lane = new(2);
    /// <summary>
    /// Picks a preset wants applied to a dynamic list that has not arrived yet, by field id; Offer
    /// lands and removes them once the list is read.
    /// </summary>
    private readonly Dictionary<string, List<string>> _carried = [];
    /// <summary>
    /// Entries of the form "id: kind" for fields whose kind FieldKinds.Known lacks; Build skips
    /// those fields and nothing here clears the set.
    /// </summary>
    public HashSet<string> Unknown { get; } = [];
    /// <summary>
    /// Per-field search text typed into tick-block filter boxes; it survives rebuilds, so a rebuilt
    /// filter box starts with the earlier text and the block is sifted at once.
    /// </summary>
    private readonly Dictionary<string, string> _queries = [];
    /// <summary>
    /// The sift action of each tick block built so far; setting PageQuery runs all of them.
    /// </summary>
    private readonly List<Action> _sifters = [];
    private string _pageQuery = "";
    /// <summary>
    /// Build generation counter, bumped by Forget; Groups captures it and its delayed fill stops
    /// once the value differs.
    /// </summary>
    private int _build;

    /// <summary>
    /// When true, Groups paints rows only until about 40 options are shown and posts the rest at
    /// background priority; when false it paints every row immediately.
    /// </summary>
    public bool Lazy { get; set; } = true;

    public Form(Values values, Action rebuild)
    {
        _values = values;
        _rebuild = rebuild;
        // The handler is stored in _heard and subscribed in one expression, so Detach removes
        // precisely this instance.
        _values.Changed += _heard = id =>
        {
            // A shaping id can change which fields exist, so the rebuild callback runs and
            // per-field repaints are skipped for that change.
            if (_shaping.Contains(id))
            {
                _rebuild();
                return;
            }
            if (!_painters.TryGetValue(id, out List<Action>? painters))
            {
                return;
            }
            // Iterates a copy, so a repaint that registers or clears painters cannot break the
            // loop.
            foreach (Action repaint in painters.ToArray())
            {
                repaint();
            }
        };
    }

    /// <summary>
    /// Until this runs, Values holds the handler, which captures this Form and keeps repainting its
    /// controls.
    /// </summary>
    public void Detach() => _values.Changed -= _heard;

    // Called when the value the screen was built from was replaced in place: the cards kept
    // their position and touched nothing, so carrying the old painters over would repaint
    // them against state that no longer exists.
    public void Forget()
    {
        _painters.Clear();
        _shaping.Clear();
        _sifters.Clear();
        // Bumping the generation makes any fill still posted by Groups return at its next pass
        // instead of adding rows to a discarded screen.
        _build++;
    }

    /// <summary>
    /// Width, in layout units, from which TwoColumns puts its halves side by side; below it the
    /// right half moves under the left.
    /// </summary>
    private const double TwoColumnsFrom = 760;
    /// <summary>
    /// Right margin given to ruled cards and their rule, leaving room for the vertical line between
    /// two columns of long names.
    /// </summary>
    private const double RuledGap = 17;

    public string PageQuery
    {
        get => _pageQuery;
        set
        {
            // Setting the same text again returns early, so the sifters are not rerun for nothing.
            if (_pageQuery == value)
            {
                return;
            }
            _pageQuery = value;
            // Each tick block re-filters its cards against the new page query; the copy guards
            // against the list changing during a sift.
            foreach (Action sift in _sifters.ToArray())
            {
                sift();
            }
        }
    }

    /// <summary>
    /// Invoked after each row Groups adds lazily, so the host can react to the page growing after
    /// Build returned.
    /// </summary>
    public Action? Grown { get; set; }

    /// <summary>
    /// Supplies the source and target folders: Source becomes the last part of ListKey, and both go
    /// to Door.Options; when null, Ask sends empty strings.
    /// </summary>
    public Func<(string Source, string Target)>? Folders { get; set; }

    /// <summary>
    /// True while any dynamic list request is unfinished, including ones still waiting for the
    /// lane.
    /// </summary>
    public bool Asking => _asking.Count > 0;

    /// <summary>
    /// Counts every Ask started during this Form's life; it is never reset here.
    /// </summary>
    public int Asked { get; private set; }

    public void DropLists() => _lists.Clear();

    /// <summary>
    /// Delegates to the list cache and returns its result.
    /// </summary>
    public bool DropExpiredLists() => _lists.DropExpired();

    // The real square runs the selection afterwards, so a version list catching it must be
    // asked afresh: dropped once the run is over, not while the run writes it.
    public bool DropListsAfterRun() => _lists.DropAfterRun();

    /// <summary>
    /// Registers the repaint under field.Id and runs it once, so the control shows the current
    /// value before any change arrives; later runs come from the Changed handler.
    /// </summary>
    private void Watch(Field field, Action repaint)
    {
        if (!_painters.TryGetValue(field.Id, out List<Action>? painters))
        {
            _painters[field.Id] = painters = [];
        }
        painters.Add(repaint);
        repaint();
    }

    /// <summary>
    /// Upper-cases with the current culture, so headings follow the user's locale rules.
    /// </summary>
    private static string Upper(string text) => text.ToUpper(CultureInfo.CurrentCulture);

    // hidden_when beats visible_when; both are programmer-written, so a contradictory pair is
    // a bug in window.json rather than a user error.
    public bool InSight(Field field)
    {
        // Hidden wins first, then a matching HiddenWhen; a null or empty VisibleWhen counts as
        // visible, so a field with no conditions is shown.
        return !field.Hidden
            && !FieldKinds.Matches(field.HiddenWhen, _values.Get)
            && (field.VisibleWhen == null || field.VisibleWhen.Count == 0 || FieldKinds.Matches(field.VisibleWhen, _values.Get));
    }

    /// <summary>
    /// Same rule for a bare condition such as a preset's VisibleWhen: null or empty means shown.
    /// </summary>
    public bool InSight(Dictionary<string, System.Text.Json.JsonElement>? condition) =>
        condition == null || condition.Count == 0 || FieldKinds.Matches(condition, _values.Get);

    // Condition ids that nothing on the screen depends on must still produce a rebuild.
    public void Shapes(IEnumerable<string> ids)
    {
        // Adds each id once; nothing removes them except Forget.
        foreach (string id in ids)
        {
            _shaping.Add(id);
        }
    }

    // Everything here is rebuilt on every node switch, so work done per field is work the user
    // feels as a pause.
    public Control Build(Node node, out Control? bands)
    {
        // Values learns the node's fields before any control reads or writes them.
        _values.Learn(node.Fields);
        // Every condition key and dynamic dependency is marked as shaping before any control
        // exists, so changing one rebuilds the screen and re-evaluates visibility and list keys.
        foreach (Field field in node.Fields)
        {
            if (field.VisibleWhen is not null)
            {
                Shapes(field.VisibleWhen.Keys);
            }
            if (field.HiddenWhen is not null)
            {
                Shapes(field.HiddenWhen.Keys);
            }
            // A dependency change alters ListKey, so the rebuild looks up, and if needed asks for,
            // the list for the new values.
            if (field.Dynamic)
            {
                Shapes(field.DependsOn);
            }
            foreach (Preset preset in field.Presets)
            {
                if (preset.VisibleWhen is not null)
                {
                    Shapes(preset.VisibleWhen.Keys);
                }
            }
        }
        // The shared-size scope lines up every FieldName column below it at the widest caption on
        // the screen.
        StackPanel body = new() { Spacing = 6 };
        Grid.SetIsSharedSizeScope(body, true);
        // Fields out of sight are left out entirely; they reappear only through a rebuild when a
        // shaping id changes.
        List<Field> fields = node.Fields.Where(InSight).ToList();
        List<Field> tabs = fields.Where(field => field.Kind == "tabs").ToList();
        // Tab fields are built as bands in a separate panel handed back through bands, which stays
        // null when the node has none.
        bands = tabs.Count == 0 ? null : new StackPanel { Spacing = 6 };
        foreach (Field field in tabs)
        {
            ((StackPanel)bands!).Children.Add(Band(node, field));
        }
        // The remaining fields keep their node order inside each group.
        fields = [.. fields.Where(field => field.Kind != "tabs")];
        // Groups follow node.Groups; groups missing from that list come after, in their first-seen
        // order.
        foreach (IGrouping<string, Field> block in InOrder(fields.GroupBy(field => field.Group), node.Groups))
        {
            StackPanel box = new();
            string name = GroupName(block.Key);
            bool headed = false;
            // The wrap panel collecting consecutive checkboxes; any other kind resets it, so a
            // later checkbox starts a new row below.
            WrapPanel? run = null;
            // Pending checkbox-list fields, flushed into one Groups block.
            List<Field> lists = [];
            // Pending ordinary fields, flushed into one two-column layout.
            List<Field> lines = [];
            void Lists()
            {
                if (lists.Count > 0)
                {
                    box.Children.Add(Groups(node, lists));
                }
                lists = [];
            }
            void Lines()
            {
                if (lines.Count == 0)
                {
                    return;
                }
                // The heads flag is true only when this is the first child of a named group;
                // TwoColumns may then use a field name as the heading, and headed stops the group
                // name from being added again.
                box.Children.Add(TwoColumns(node, lines, name.Length > 0 && box.Children.Count == 0, out bool heads));
                headed |= heads;
                lines = [];
            }
            foreach (Field field in block)
            {
                // Unknown kinds are recorded and skipped rather than rendered as text boxes.
                if (!FieldKinds.Known.Contains(field.Kind))
                {
                    Unknown.Add(field.Id + ": " + field.Kind);
                    continue;
                }
                // Pending ordinary fields are flushed first, so checkbox lists stay in node order
                // relative to them.
                if (field.Kind == "checkboxes")
                {
                    run = null;
                    Lines();
                    lists.Add(field);
                    continue;
                }
                // Any other kind ends a run of checkbox lists.
                Lists();
                if (field.Kind == "checkbox")
                {
                    Lines();
                    if (run is null)
                    {
                        run = new WrapPanel { Orientation = Orientation.Horizontal };
                        box.Children.Add(run);
                    }
                    run.Children.Add(Flag(field));
                    continue;
                }
                run = null;
                // Multi-line editors take the whole width, never a column.
                if (field.Kind is "textarea" or "markdown_editor")
                {
                    Lines();
                    box.Children.Add(Cell(node, field));
                    continue;
                }
                lines.Add(field);
            }
            // Only one of the two buffers can be non-empty here, since adding to one flushes the
            // other, so the flush order does not matter.
            Lists();
            Lines();
            // A group whose fields were all unknown adds nothing.
            if (box.Children.Count == 0)
            {
                continue;
            }
            if (name.Length > 0 && !headed)
            {
                // The group name is added as a heading only when TwoColumns did not already head
                // the group with a field name.
                box.Children.Insert(0, new TextBlock { Classes = { "grp" }, Text = Upper(name) });
            }
            // A nameless group made only of checkbox lists goes in without the group border,
            // because each Ticks block carries its own bordered frame.
            bool flags = block.All(field => field.Kind == "checkboxes");
            body.Children.Add(flags && name.Length == 0 ? box : new Border { Classes = { "grp" }, Child = box });
        }
        return body;
    }

    private Control TwoColumns(Node node, List<Field> fields, bool heads, out bool took)
    {
        // Only button-style radios and selects with a name can have that name shown as a heading
        // above their buttons.
        static bool Heads(Field field) =>
            field.Kind is "radio" or "select" && field.View != "dropdown" && field.Name.Length > 0;
        // The left column takes the larger half: 5 fields give half 3 (indexes 0-2 left, 3-4
        // right); a single field gives half 1 and no split.
        int half = fields.Count < 2 ? fields.Count : (fields.Count + 1) / 2;
        bool split = half < fields.Count;
        // Headings are used only if each column's first field qualifies: with 4 fields, half is 2,
        // so fields[0] and fields[2] must both pass Heads.
        took = heads && Heads(fields[0]) && (!split || Heads(fields[half]));
        List<Control> cells = [];
        for (int index = 0; index < fields.Count; index++)
        {
            Field field = fields[index];
            // Only indexes 0 and half become headed cells; without a split, half equals the count
            // and only index 0 can.
            if (!took || (index != 0 && index != half))
            {
                cells.Add(Cell(node, field));
                continue;
            }
            TextBlock head = new() { Classes = { "grp" }, Text = Upper(field.Name) };
            if (field.Tip.Length > 0)
            {
                ToolTip.SetTip(head, field.Tip);
            }
            // Choice is used directly because the name already sits in the heading, not in a
            // caption.
            Control control = Choice(node, field);
            // When another field in the same column has a caption, the control goes into column 1
            // of a FieldName grid so it lines up with their controls; index 0 checks the rest of
            // the left column, index half the rest of the right.
            if ((index == 0 ? fields.Skip(1).Take(half - 1) : fields.Skip(half + 1)).Any(other => other.Name.Length > 0))
            {
                Grid grid = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
                grid.ColumnDefinitions[0].SharedSizeGroup = "FieldName";
                Grid.SetColumn(control, 1);
                grid.Children.Add(control);
                control = grid;
            }
            control.Margin = new Thickness(0, 0, 0, 2);
            cells.Add(new StackPanel { Children = { head, control } });
        }
        StackPanel left = new();
        // A single cell needs no grid or rule.
        if (cells.Count < 2)
        {
            foreach (Control cell in cells)
            {
                left.Children.Add(cell);
            }
            return left;
        }
        StackPanel right = new();
        for (int i = 0; i < cells.Count; i++)
        {
            (i < half ? left : right).Children.Add(cells[i]);
        }
        // One rule between the columns, taken from the theme. It is hidden below the width where two
        // columns exist, because between two rows it would only cancel the line that already
        // separates the rows.
        Border rule = Ui.Ink(new Border
        {
            Width = 1, Margin = new Thickness(0, 1, 0, 5),
            HorizontalAlignment = HorizontalAlignment.Center,
        }, Border.BackgroundProperty, "SepInk");
        // Columns are left half, a 21-wide gap holding the rule, and right half; the second row is
        // used only when narrow.
        Grid layout = new Grid { ColumnDefinitions = new ColumnDefinitions("*,21,*"), RowDefinitions = new RowDefinitions("Auto,Auto") };
        Grid.SetColumn(rule, 1);
        layout.Children.Add(left);
        layout.Children.Add(rule);
        layout.Children.Add(right);
        // Null makes the first Shape call apply its layout whichever side it lands on.
        bool? wide = null;
        void Shape(double width)
        {
            bool wider = width >= TwoColumnsFrom;
            // Resizes that stay on the same side of the threshold leave the grid untouched.
            if (wide == wider)
            {
                return;
            }
            wide = wider;
            rule.IsVisible = wider;
            Grid.SetColumn(right, wider ? 2 : 0);
            Grid.SetRow(right, wider ? 0 : 1);
            Grid.SetColumnSpan(left, wider ? 1 : 3);
            Grid.SetColumnSpan(right, wider ? 1 : 3);
        }
        // Starts in the wide layout, since TwoColumnsFrom itself passes the test, until the first
        // SizeChanged reports a real width.
        Shape(TwoColumnsFrom);
        layout.SizeChanged += (_, e) => Shape(e.NewSize.Width);
        return layout;
    }

    /// <summary>
    /// Places the visible cards row-major in equal star columns with auto rows; for example 5
    /// visible cards in 2 columns give 3 rows, and the fifth card lands in column 0, row 2.
    /// </summary>
    private static void Lay(Grid grid, int columns)
    {
        columns = Math.Max(1, columns);
        List<Control> cards = [.. grid.Children.Where(card => card.IsVisible)];
        // At least one row even with no visible cards.
        int rows = Math.Max(1, (cards.Count + columns - 1) / columns);
        foreach (Control card in grid.Children)
        {
            // Hidden cards are parked at the first cell so their earlier position cannot point
            // past the definitions rebuilt below.
            if (!card.IsVisible)
            {
                Grid.SetColumn(card, 0);
                Grid.SetRow(card, 0);
            }
        }
        // Definitions are rebuilt only when the count changes, avoiding needless layout churn on
        // every resize.
        if (grid.ColumnDefinitions.Count != columns)
        {
            grid.ColumnDefinitions.Clear();
            for (int i = 0; i < columns; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            }
        }
        if (grid.RowDefinitions.Count != rows)
        {
            grid.RowDefinitions.Clear();
            for (int i = 0; i < rows; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            }
        }
        for (int index = 0; index < cards.Count; index++)
        {
            Grid.SetColumn(cards[index], index % columns);
            Grid.SetRow(cards[index], index / columns);
        }
    }

    // A band switcher is one amber switch per arm, never one dropdown for the whole node: the user
    // must see what a card is before choosing it.
    private Control Band(Node node, Field field)
    {
        // One star column per option, with a 6-wide gap column between neighbours.
        Grid cards = new();
        List<Option> schemes = OptionsOf(node, field).Options;
        List<(ToggleButton button, string key)> buttons = [];
        // Header entries are labels within the list, not choices, so they get no switch.
        foreach (Option scheme in schemes.Where(option => !option.Header))
        {
            ToggleButton button = new()
            {
                Classes = { "switch", "section" },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Content = new TextBlock { Classes = { "sectionname" }, Text = Upper(scheme.Name), HorizontalAlignment = HorizontalAlignment.Center, },
            };
            AutomationProperties.SetAutomationId(button, "field_" + field.Id + "_" + scheme.Key);
            // An option's own tip is prefixed with its name; otherwise the field's tip is used.
            string tip = scheme.Tip.Length > 0 ? scheme.Name + "\n" + scheme.Tip : field.Tip;
            if (tip.Length > 0)
            {
                ToolTip.SetTip(button, tip);
            }
            string key = scheme.Key;
            button.Click += (_, _) =>
            {
                _values.Set(field, key);
                // A click flips the toggle by itself; reading the stored value back keeps an
                // already chosen switch on after a second click.
                button.IsChecked = _values.Get(field) == key;
            };
            // A gap column goes before every switch except the first.
            if (cards.ColumnDefinitions.Count > 0)
            {
                cards.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(6)));
            }
            cards.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            Grid.SetColumn(button, cards.ColumnDefinitions.Count - 1);
            cards.Children.Add(button);
            buttons.Add((button, key));
        }
        // Keeps exactly the switch whose key equals the stored value checked, including after
        // changes from elsewhere.
        Watch(field, () =>
        {
            string value = _values.Get(field);
            foreach ((ToggleButton button, string key) in buttons)
            {
                button.IsChecked = key == value;
            }
        });
        return cards;
    }

    /// <summary>
    /// Falls back to the group's display title when the field has no name of its own.
    /// </summary>
    public static string NameOf(Field field) => field.Name.Length > 0 ? field.Name : GroupName(field.Group);

    /// <summary>
    /// Known group ids map to translated titles, and vendor, parameters and the empty id have none;
    /// any other id is shown with a capital first letter and underscores as spaces, so "disk_tools"
    /// becomes "Disk tools".
    /// </summary>
    private static string GroupName(string group) => group switch
    {
        "vendor" => "",
        "versions" => Lang.T("Версии"),
        "build" => Lang.T("Что скачивать"),
        "provider" => Lang.T("Модель"),
        "generation" => Lang.T("Генерация"),
        "parameters" or "" => "",
        "apps" => Lang.T("Приложения в образе"),
        "registration" => Lang.T("Анкета для бесплатной версии"),
        "drivers" => Lang.T("Драйверы"),
        "options" => Lang.T("Опции"),
        "request" => Lang.T("Промпт"),
        _ => char.ToUpperInvariant(group[0]) + group[1..].Replace('_', ' '),
    };

    /// <summary>
    /// Chooses a control by kind; kinds not listed, such as plain text, get a one-line text box,
    /// and multi-line editors default to 5 rows.
    /// </summary>
    private Control Cell(Node node, Field field)
    {
        Control control = field.Kind switch
        {
            "radio" or "tabs" or "select" =>
                field.View == "dropdown" ? Dropdown(node, field) : Choice(node, field),
            "number" => NumberBox(field),
            "textarea" or "markdown_editor" => TextBox(field, field.Rows > 0 ? field.Rows : 5),
            "profile_buttons" => Sets(node, field),
            "toggle_buttons" => GroupButtons(field),
            _ => TextBox(field, 1),
        };
        // A nameless field is returned bare, without a caption column.
        if (field.Name.Length == 0)
        {
            return control;
        }
        // The FieldName shared group aligns this caption column with every other one in Build's
        // scope.
        Grid row = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(0, 0, 0, 2) };
        row.ColumnDefinitions[0].SharedSizeGroup = "FieldName";
        TextBlock caption = new()
        {
            Classes = { "fieldname" },
            Text = field.Name, Margin = new Thickness(1, 0, 14, 4),
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 210, TextWrapping = TextWrapping.Wrap,
        };
        if (field.Tip.Length > 0)
        {
            ToolTip.SetTip(caption, field.Tip);
        }
        row.Children.Add(caption);
        Grid.SetColumn(control, 1);
        row.Children.Add(control);
        return row;
    }

    /// <summary>
    /// Strips every star and the spaces around it: "Fast ★ mode" becomes (true, "Fast mode"), and a
    /// trailing star leaves no trailing space after Trim.
    /// </summary>
    private static (bool Starred, string Name) Starred(string name) =>
        !name.Contains('★') ? (false, name) : (true, Regex.Replace(name, @"\s*★\s*", " ").Trim());

    private static Path Star(IBrush ink)
    {
        Path star = Icons.Sign("star");
        star.Stroke = ink;
        star.Fill = ink;
        return star;
    }

    private static Border TickBox() => new() { Classes = { "tickbox" }, Child = new Path { Classes = { "tick" }, Data = Tick } };

    /// <summary>
    /// A tick box followed by its text, used as the face of a checkbox switch.
    /// </summary>
    private static Control Faced(string text) => new StackPanel
    {
        Orientation = Orientation.Horizontal, Spacing = 7,
        Children = { TickBox(), new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center } },
    };

    /// <summary>
    /// A single checkbox stores the text "true" or "false" from the toggle's new state.
    /// </summary>
    private ToggleButton Flag(Field field)
    {
        ToggleButton flag = new() { Classes = { "switch" }, Content = Faced(field.Name), Margin = new Thickness(0, 0, 6, 6) };
        AutomationProperties.SetAutomationId(flag, "field_" + field.Id);
        if (field.Tip.Length > 0)
        {
            ToolTip.SetTip(flag, field.Tip);
        }
        flag.Click += (_, _) => _values.Set(field, flag.IsChecked == true ? "true" : "false");
        // The check state is taken from Values on every change, not from the click.
        Watch(field, () => flag.IsChecked = _values.IsOn(field));
        return flag;
    }

    /// <summary>
    /// When OptionsOf returns a status control (loading or a failed read), the row shows only that
    /// status.
    /// </summary>
    private Control Choice(Node node, Field field)
    {
        WrapPanel row = new() { Orientation = Orientation.Horizontal };
        (List<Option> options, Control? shown) = OptionsOf(node, field);
        if (shown is not null)
        {
            row.Children.Add(shown);
            return row;
        }
        List<(ToggleButton button, string key)> buttons = [];
        foreach (Option option in options.Where(option => !option.Header))
        {
            ToggleButton button = new() { Classes = { "switch" }, Content = option.Name, Margin = new Thickness(0, 0, 4, 4) };
            AutomationProperties.SetAutomationId(button, "field_" + field.Id + "_" + option.Key);
            string tip = option.Tip.Length > 0 ? option.Tip : field.Tip;
            if (tip.Length > 0)
            {
                ToolTip.SetTip(button, tip);
            }
            string key = option.Key;
            button.Click += (_, _) =>
            {
                _values.Set(field, key);
                // Reading the value back keeps the chosen switch checked when it is clicked again.
                button.IsChecked = _values.Get(field) == key;
            };
            buttons.Add((button, key));
            row.Children.Add(button);
        }
        Watch(field, () =>
        {
            string value = _values.Get(field);
            foreach ((ToggleButton button, string key) in buttons)
            {
                button.IsChecked = key == value;
            }
        });
        return row;
    }

    /// <summary>
    /// Orders blocks by the first position of their key in order; keys absent from it get
    /// int.MaxValue and, because OrderBy is stable, keep their original order after the listed
    /// ones: order [b, a] with blocks a, c, b gives b, a, c.
    /// </summary>
    public static List<T> InOrder<T>(IEnumerable<T> blocks, IReadOnlyList<string> order) where T : IGrouping<string, Field>
    {
        List<T> left = [.. blocks];
        if (order.Count == 0)
        {
            return left;
        }
        return [.. left.OrderBy(block =>
        {
            for (int position = 0; position < order.Count; position++)
            {
                if (order[position] == block.Key)
                {
                    return position;
                }
            }
            return int.MaxValue;
        })];
    }

    /// <summary>
    /// Drops headers and keys starting with "__", which Dropdown shows as warnings instead; the
    /// keyless entry comes first, then pinned ones, then the rest, each part in input order.
    /// </summary>
    public static List<Option> DropdownOrder(IEnumerable<Option> options)
    {
        List<Option> real = [.. options.Where(option => !option.Header && !option.Key.StartsWith("__", StringComparison.Ordinal))];
        return [.. real.Where(option => option.Key.Length == 0),
            .. real.Where(option => option.Key.Length > 0 && option.Pinned),
            .. real.Where(option => option.Key.Length > 0 && !option.Pinned)];
    }

    /// <summary>
    /// A button showing the current choice opens a flyout with a search box, a refresh button, a
    /// warning line and a scrollable list of options.
    /// </summary>
    private Control Dropdown(Node node, Field field)
    {
        (List<Option> options, Control? shown) = OptionsOf(node, field);
        if (shown is not null)
        {
            WrapPanel row = new() { Orientation = Orientation.Horizontal };
            row.Children.Add(shown);
            return row;
        }
        // Names of the "__" entries joined by newlines; empty when there are none, which keeps the
        // warning hidden.
        string? trouble = string.Join("\n", options.Where(option => !option.Header && option.Key.StartsWith("__", StringComparison.Ordinal)).Select(option => option.Name));
        TextBlock said = new() { Classes = { "note", "warn" }, TextWrapping = TextWrapping.Wrap, IsVisible = false, Margin = new Thickness(1, 6, 0, 0) };
        void Said(string? text)
        {
            said.Text = text;
            said.IsVisible = text!.Length > 0;
        }
        // A stored value that matches no option is shown as its raw key.
        string Naming(string key) => options.FirstOrDefault(option => !option.Header && option.Key == key)?.Name ?? key;
        TextBlock face = new() { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        Path chevron = Icons.Sign("chevron-down");
        chevron.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(chevron, 1);
        Button button = new()
        {
            Classes = { "dropdown" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 4),
            Content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children = { face, chevron }
            }
        };
        AutomationProperties.SetAutomationId(button, "field_" + field.Id);
        if (field.Tip.Length > 0)
        {
            ToolTip.SetTip(button, field.Tip);
        }
        TextBox search = new()
        {
            Classes = { "masks" },
            PlaceholderText = Lang.T("поиск по списку"),
            MinHeight = 24,
            Height = 24,
            Padding = new Thickness(8, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        PixelGrid.Field(search);
        AutomationProperties.SetAutomationId(search, "find_" + field.Id);
        Control refresh = Refresh(node, field);
        refresh.Margin = new Thickness(10, 0, 2, 0);
        Grid.SetColumn(refresh, 1);
        StackPanel lines = new();
        // Rebuilds the whole list from scratch on each keystroke in the search box and on each
        // opening.
        void Repaint()
        {
            lines.Children.Clear();
            string[] words = Search.Words(search.Text);
            string value = _values.Get(field);
            foreach (Option option in DropdownOrder(options).Where(option => Search.Matches(option, words)))
            {
                Grid row = new() { Classes = { "dropline" }, ColumnDefinitions = new ColumnDefinitions("Auto,*") };
                // Pin buttons appear only when the field allows pins and the option has a key;
                // other rows get a 22-wide spacer so the names line up.
                if (field.Pins.Length > 0 && option.Key.Length > 0)
                {
                    Path pin = Icons.Sign("pin");
                    Button mark = new() { Classes = { "cardicon" }, Content = pin };
                    if (option.Pinned)
                    {
                        pin.Stroke = Tones.Of("gold").Ink;
                        mark.Opacity = 1;
                    }
                    else
                    {
                        mark.Classes.Add("ghost");
                    }
                    ToolTip.SetTip(mark, Lang.T(option.Pinned
                        ? "Открепить: строка вернётся в общий список."
                        : "Закрепить: строка встанет в начало списка."));
                    AutomationProperties.SetAutomationId(mark, "pin_" + field.Id + "_" + option.Key);
                    mark.Click += async (_, _) =>
                    {
                        // The pin flips locally before the call, so the list reorders at once.
                        bool on = !option.Pinned;
                        option.Pinned = on;
                        // A new pin moves the option just before the first keyed option: with
                        // [keyless, a, b, c], pinning c gives [keyless, c, a, b], so among pinned
                        // options the latest comes first; Max(0) covers the case where no keyed
                        // option is left.
                        if (on && options.Remove(option))
                        {
                            options.Insert(Math.Max(0, options.FindIndex(other => !other.Header && other.Key.Length > 0)), option);
                        }
                        Said(trouble);
                        Repaint();
                        // An empty answer means the pin was stored; otherwise the flag is set back
                        // and the answer shown in the warning line.
                        string answer = await Door.Pin(node.Id, field.Id, option.Key, on);
                        if (answer.Length == 0)
                        {
                            return;
                        }
                        option.Pinned = !on;
                        Said(Lang.F("не закреплено: {0}", answer));
                        Repaint();
                    };
                    row.Children.Add(mark);
                }
                else
                {
                    row.Children.Add(new Border { Width = 22 });
                }
                Button line = new()
                {
                    Classes = { "dropdownrow" },
                    Content = option.Name,
                };
                // The "on" class marks the row holding the current value.
                line.Classes.Set("on", option.Key == value);
                if (option.Tip.Length > 0)
                {
                    ToolTip.SetTip(line, option.Tip);
                }
                AutomationProperties.SetAutomationId(line, "field_" + field.Id + "_" + option.Key);
                string key = option.Key;
                line.Click += (_, _) =>
                {
                    _values.Set(field, key);
                    // The face text updates through the Watch below, so closing the flyout is all
                    // that is left here.
                    button.Flyout?.Hide();
                };
                Grid.SetColumn(line, 1);
                row.Children.Add(line);
                lines.Children.Add(row);
            }
            // An empty list after filtering shows a "nothing found" note instead.
            if (lines.Children.Count == 0)
            {
                lines.Children.Add(new TextBlock { Classes = { "note" }, Text = Lang.T("ничего не найдено"), Margin = new Thickness(4, 2) });
            }
        }
        search.TextChanged += (_, _) => Repaint();
        StackPanel panel = new() { Children = { new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { search, refresh } }, said,
            new ScrollViewer { Content = lines, MaxHeight = 380, Margin = new Thickness(0, 6, 0, 0), HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled } } };
        // The flyout opens under the dropdown's left edge but matches its width: below the right
        // edge, on a wider window, the list showed up wherever the button had ended.
        Flyout flyout = new() { Content = panel, Placement = PlacementMode.BottomEdgeAlignedLeft };
        flyout.FlyoutPresenterClasses.Add("dropdown");
        button.Flyout = flyout;
        // Width follows the button, less 18, but at least 420; each opening repaints so pins and
        // the current value are fresh.
        flyout.Opening += (_, _) => { panel.Width = Math.Max(button.Bounds.Width - 18, 420); Said(trouble); Repaint(); };
        flyout.Opened += (_, _) => search.Focus();
        // The button face always names the stored value, even when it was set elsewhere.
        Watch(field, () => face.Text = Naming(_values.Get(field)));
        return button;
    }

    /// <summary>
    /// Lays out checkbox-list fields, pairing two neighbours side by side when neither is large.
    /// </summary>
    private Control Groups(Node node, List<Field> fields)
    {
        StackPanel host = new();
        List<(Field Field, (List<Option> Options, Control? Shown) Source)> known =
            [.. fields.Select(field => (field, OptionsOf(node, field)))];
        // A field stands alone when it shows a status, has more than 12 real options, has a name
        // longer than 30 characters, or contains headers.
        bool Apart(int at) => known[at].Source.Shown is not null ||
            Real(known[at].Source.Options).Count > 12 || Longest(known[at].Source.Options) > 30 ||
            known[at].Source.Options.Any(option => option.Header);
        List<(int First, int Span)> rows = [];
        for (int at = 0; at < known.Count;)
        {
            // For small A, small B, large C the rows are (0, 2) then (2, 1); a last field without
            // a partner stands alone.
            int span = Apart(at) || at + 1 >= known.Count || Apart(at + 1) ? 1 : 2;
            rows.Add((at, span));
            at += span;
        }
        // A rebuild inside the delay belongs to a screen that is already gone.
        int build = _build, next = 0;
        Control Paint((int First, int Span) row)
        {
            Grid back = new();
            for (int step = 0; step < row.Span; step++)
            {
                back.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                Control one = Ticks(node, known[row.First + step].Field, known[row.First + step].Source.Options,
                    known[row.First + step].Source.Shown, row.Span);
                Grid.SetColumn(one, step);
                back.Children.Add(one);
            }
            return back;
        }
        // The part the user can see is painted at once; the rest follows a pass later, below a
        // lowered priority, so the pointer is never caught behind a wave of cards nobody saw.
        int showing = 0;
        // Counts real options, not rows: rows of 30 and 15 options paint both (30 is under 40,
        // then 45 stops), and the rest wait for fill.
        while (next < rows.Count && (!Lazy || showing < 40))
        {
            host.Children.Add(Paint(rows[next]));
            for (int step = 0; step < rows[next].Span; step++)
            {
                showing += Real(known[rows[next].First + step].Source.Options).Count;
            }
            next++;
        }
        if (next < rows.Count)
        {
            // Whatever is left is painted later, one row per background pass.
            Dispatcher.UIThread.Post(fill, DispatcherPriority.Background);
        }
        return host;
        void fill()
        {
            // Stops when Forget changed the generation or every row is painted; next is shared
            // with the loop above, so fill continues where it left off.
            if (build != _build || next >= rows.Count)
            {
                return;
            }
            host.Children.Add(Paint(rows[next++]));
            Grown?.Invoke();
            Dispatcher.UIThread.Post(fill, DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Receives the card action kind ("installer", "archive" or "page") and the option whose card
    /// was pressed.
    /// </summary>
    public Action<string, Option>? CardPressed { get; set; }

    /// <summary>
    /// Looks up what the inventory knows about a package key; null or an empty version means no
    /// standing line on that card.
    /// </summary>
    public Func<string, Door.PackageState?>? PackageState { get; set; }

    /// <summary>
    /// Returns null when the option offers none of the three actions; otherwise adds a button for
    /// each one it has, in a fixed order.
    /// </summary>
    private Control? CardButtons(Option option)
    {
        if (!option.Installer && !option.Archive && !option.Page)
        {
            return null;
        }
        StackPanel row = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        void AddButton(bool has, string kind, string sign, IBrush ink, string what)
        {
            if (!has)
            {
                return;
            }
            Path glyph = Icons.Sign(sign);
            glyph.Stroke = ink;
            Button button = new() { Classes = { "cardicon" }, Content = glyph };
            ToolTip.SetTip(button, option.Key + " — " + Lang.T(what));
            AutomationProperties.SetAutomationId(button, "card_" + kind + "_" + option.Key);
            button.Click += (_, _) => CardPressed?.Invoke(kind, option);
            row.Children.Add(button);
        }
        AddButton(option.Installer, "installer", "file-down", Tones.Installer, "Скачать установщик в папку загрузок, ничего не устанавливая.");
        AddButton(option.Archive, "archive", "archive", Tones.Archive, "Скачать zip-архив или портативную сборку в папку загрузок; установка не выполняется.");
        AddButton(option.Page, "page", "external-link", Tones.PageLink, "Открыть страницу загрузки программы.");
        return row;
    }

    public Action<string, string, Option, Field>? VersionPressed { get; set; }

    /// <summary>
    /// VersionCard.Files gives the installer and portable file ids; an empty id adds no button, but
    /// when the cards name files a 22-wide spacer keeps the icon columns aligned.
    /// </summary>
    private Control? VersionButtons(Field field, Option option, bool namesFiles)
    {
        (string installer, string portable) = VersionCard.Files(option, namesFiles);
        StackPanel row = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        void AddButton(string kind, string id, string sign, IBrush ink, string what)
        {
            if (id.Length == 0)
            {
                if (namesFiles)
                {
                    row.Children.Add(new Border { Width = 22 });
                }
                return;
            }
            Path glyph = Icons.Sign(sign);
            glyph.Stroke = ink;
            Button button = new() { Classes = { "cardicon" }, Content = glyph };
            ToolTip.SetTip(button, Lang.T(what));
            AutomationProperties.SetAutomationId(button, "card_" + kind + "_" + id);
            button.Click += (_, _) => VersionPressed?.Invoke(kind, id, option, field);
            row.Children.Add(button);
        }
        AddButton("installer", installer, "file-down", Tones.Installer, "Скачать установщик этой версии в папку загрузок: одна сборка, отметки списка не меняются.");
        AddButton("portable", portable, "archive", Tones.Archive, "Скачать портативную сборку или zip этой версии в папку загрузок: одна сборка, отметки списка не меняются.");
        AddButton("link", option.Key, "external-link", Tones.PageLink, "Только ссылка на файл этой версии: в терминал и в report\\links.txt, ничего не скачивается.");
        return row;
    }

    // One line on the header itself, because the user reads a page from its name: which
    // driver the PC runs now, and what is newest. Two marks do not pass for one phrase; the
    // background run and this screen must say the same words, checked in one place.
    private static Control? Standing(Option option)
    {
        // The words come from StandingWords so this header and the card standing use the same
        // logic.
        List<(string Text, string Kind, string Tone)> words = StandingWords(option);
        if (words.Count == 0)
        {
            return null;
        }
        StackPanel line = new() { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8, 1, 8, 7) };
        foreach ((string text, string kind, string tone) in words)
        {
            TextBlock block = new()
            {
                Text = kind == "word" ? Lang.T(text) : text,
                Classes = { kind == "word" ? "badge" : kind == "number" ? "badgenumber" : "count" },
            };
            if (tone.Length > 0)
            {
                block.Foreground = Tones.Of(tone).Ink;
            }
            line.Children.Add(block);
        }
        ToolTip.SetTip(line, Lang.T("Драйвер, на котором устройство этого ПК работает сейчас, и новейший выпуск в списке."));
        AutomationProperties.SetAutomationId(line, "standing");
        return line;
    }

    /// <summary>
    /// Returns nothing when no running version is known; a current install gives two tokens in the
    /// latest tone, while one behind gives installed plus the version in the beta tone and, when
    /// the newest is known, a dot, the word for latest and that version, five tokens in all.
    /// </summary>
    public static List<(string Text, string Kind, string Tone)> StandingWords(Option option)
    {
        List<(string Text, string Kind, string Tone)> words = [];
        if (option.Running.Length == 0)
        {
            return words;
        }
        if (!option.Behind)
        {
            words.Add(("УСТАНОВЛЕНА ПОСЛЕДНЯЯ", "word", "latest"));
            words.Add((option.Running, "number", "latest"));
        }
        else
        {
            words.Add(("УСТАНОВЛЕНА", "word", "beta"));
            words.Add((option.Running, "number", "beta"));
            if (option.Newest.Length > 0)
            {
                words.Add(("·", "dot", ""));
                words.Add(("ПОСЛЕДНЯЯ", "word", ""));
                words.Add((option.Newest, "number", ""));
            }
        }
        return words;
    }

    /// <summary>
    /// Options without headers, which are the only ones that become cards.
    /// </summary>
    private static List<Option> Real(List<Option> options) => [.. options.Where(option => !option.Header)];

    /// <summary>
    /// Length of the longest real option name, or 0 when there are none.
    /// </summary>
    private static int Longest(List<Option> options) => Real(options).Select(option => option.Name.Length).DefaultIfEmpty(0).Max();

    // Multi-select drivers: clicking toggles a single "a\nb" value, so a profile can hold several at once
    // instead of the last press replacing the previous one.
    private Control Ticks(Node node, Field field, List<Option> options, Control? note, int perRow)
    {
        // The frame always holds the head row; below it comes a status, an empty note, plain
        // notes, or the cards.
        StackPanel box = new();
        TextBlock title = new() { Classes = { "blockname" }, Text = field.Name, TextWrapping = TextWrapping.Wrap };
        if (field.Tip.Length > 0)
        {
            ToolTip.SetTip(title, field.Tip);
        }
        WrapPanel head = new()
        {
            Orientation = Orientation.Horizontal, ItemSpacing = 8, LineSpacing = 2,
            Margin = new Thickness(0, 0, 0, 6), MinHeight = 20,
        };
        if (field.Name.Length > 0)
        {
            head.Children.Add(title);
        }
        box.Children.Add(head);
        Border block = new() { Classes = { "block", "ticks" }, Child = box };
        // A status from OptionsOf replaces the cards entirely.
        if (note is not null)
        {
            box.Children.Add(note);
            return block;
        }
        List<Option> real = Real(options);
        if (real.Count == 0)
        {
            box.Children.Add(new TextBlock { Classes = { "note" }, Text = Lang.T("список пуст") });
            return block;
        }
        // When no option has a key there is nothing to pick, so the names are shown as plain
        // notes.
        if (real.All(option => option.Key.Length == 0))
        {
            foreach (Option option in real)
            {
                box.Children.Add(new TextBlock { Classes = { "note" }, Text = option.Name, TextWrapping = TextWrapping.Wrap });
            }
            return block;
        }
        // Vendor fields get version buttons on their cards instead of package actions.
        bool versions = field.CardActions == "vendor";
        bool namesFiles = versions && VersionCard.NamesFiles(real);
        // How many icon buttons a card holds, for the width estimate; version cards have a fixed 2
        // or 3.
        int signs = versions ? (namesFiles ? 3 : 2) : real.Max(option => (option.Installer ? 1 : 0) + (option.Archive ? 1 : 0) + (option.Page ? 1 : 0));
        int longest = Longest(options);
        // Any name longer than 30 characters switches the block to the long-name layout.
        bool lines = longest > 30;
        // Headers that are not notes split the cards into bordered sheets.
        bool grouped = options.Any(option => option.Header && !option.Note);
        double usual = App.SizeOf("FontCard", 11.5);
        // Estimated card width; with longest 20, font 11.5, short names and one icon: 20 + 20 ×
        // 6.4 + 22 + 26 = 196.
        double cardWidth(double points) => 20 + longest * (lines || versions ? points * 0.612 : 6.4 * points / 11.5) + signs * 22 + 26;
        // Each card grid with its wrapper panel and the rule drawn over it.
        List<(Panel Row, Grid Card, Border Rule)> sheets = [];
        List<(Border Card, ToggleButton Tick, TextBlock Caption)> cards = [];
        List<Border> blocks = [];
        // Each card with its option and the sheet it belongs to; the sheet is null for cards
        // placed before the first header.
        List<(Border Card, Option Option, Border Sheet)> faces = [];
        StackPanel leftStack = new();
        StackPanel rightStack = new();
        Grid.SetColumn(rightStack, 2);
        Grid stacks = new() { ColumnDefinitions = new ColumnDefinitions("*,4,*"), Children = { leftStack, rightStack } };
        // Current layout state; Resized compares its new results with these and relayouts only on
        // a difference.
        int columns = 1;
        bool smaller = false, wraps = false, pair = false;
        // What Stack last distributed; null forces the next Stack to redistribute, as sift does.
        bool? stacked = null;
        int stackedBy = 0;
        // One card column still buys every column its height: in Auto grids each row measures
        // the heaviest column, so a long driver's subtitle stretched a short one beside it to
        // that height -- ghost borders and a fat gap over the tick. Each column is its own
        // stack now, and a divider in the middle keeps the two columns acting as two.
        void Stack()
        {
            // The same pairing and column count as last time means the sheets are already in
            // place.
            if (stacked == pair && stackedBy == columns)
            {
                return;
            }
            stacked = pair;
            stackedBy = columns;
            leftStack.Children.Clear();
            rightStack.Children.Clear();
            List<Border> visible = [.. blocks.Where(one => one.IsVisible)];
            // Columns.Right receives each visible sheet's height from Columns.Height over its
            // visible cards and the column count, and returns which sheets go to the right stack.
            bool[] right = Columns.Right([.. visible.Select(one => Columns.Height(faces.Count(face => face.Sheet == one && face.Card.IsVisible), columns))]);
            for (int index = 0; index < visible.Count; index++)
            {
                (pair && right[index] ? rightStack : leftStack).Children.Add(visible[index]);
            }
            // A lone group widens across the sheet instead of leaving its bordered sheet
            // a third of it wide
            Grid.SetColumnSpan(leftStack, pair ? 1 : 3);
            rightStack.IsVisible = pair;
        }
        void Shown()
        {
            // Rules show only for long names without sheets in two columns.
            bool rules = lines && !grouped && columns == 2;
            foreach ((Panel row, Grid card, Border rule) in sheets)
            {
                Lay(card, columns);
                // A grid with one visible card gets no rule, since there is nothing to separate.
                rule.IsVisible = rules && card.Children.Count(child => child.IsVisible) > 1;
                row.Margin = rules ? new Thickness(0, 0, -9, 0) : new Thickness();
            }
            foreach ((Border card, ToggleButton tick, TextBlock caption) in cards)
            {
                if (rules)
                {
                    card.Margin = new Thickness(0, 0, RuledGap, 8);
                }
                else
                {
                    // Clearing returns the card to the margin its style gives.
                    card.ClearValue(Layoutable.MarginProperty);
                }
                if (smaller)
                {
                    tick.FontSize = usual - 1;
                }
                else
                {
                    tick.ClearValue(TemplatedControl.FontSizeProperty);
                }
                caption.TextWrapping = wraps ? TextWrapping.Wrap : TextWrapping.NoWrap;
                caption.Margin = wraps ? new Thickness(7, 4, 0, 4) : new Thickness(7, 0, 0, 0);
            }
            // Sheets are redistributed only when the block has them.
            if (grouped)
            {
                Stack();
            }
        }
        void Resized(double width)
        {
            // A zero width comes before the block is measured and would collapse the layout to one
            // column.
            if (width <= 0)
            {
                return;
            }
            // 16 is taken off the width before any column fits.
            double inner = width - 16;
            int count;
            bool smallerNow = false, wrapsNow = false, pairNow = false;
            if (grouped)
            {
                // Sheets pair up only when there are at least two and at least 660 of inner width.
                pairNow = blocks.Count > 1 && inner >= 660;
                // Width 900 gives inner 884 and pairs, so each column is (880 / 2) - 14 = 426,
                // fitting two cards of 196.
                double column = (pairNow ? (inner - 4) / 2 : inner) - 14;
                if (!lines)
                {
                    // Between one and four cards per row.
                    count = Math.Clamp((int)(column / cardWidth(usual)), 1, 4);
                }
                else
                {
                    // A long driver shown in full stretched every card beside it to its height:
                    // names one line smaller fit at both widths, and one driver at a time gets
                    // the whole width before anything is shortened.
                    count = 1;
                    // Long names keep one card per row, first shrinking the font when the column
                    // is narrower than a card, then wrapping when even the smaller font does not
                    // fit.
                    smallerNow = column < cardWidth(usual);
                    wrapsNow = column < cardWidth(usual - 1);
                }
            }
            else if (!lines)
            {
                // Width 600 gives inner 584, and 584 / 196 fits two cards per row.
                count = Math.Clamp((int)(inner / cardWidth(usual)), 1, 4);
            }
            else if (inner >= 2 * cardWidth(usual))
            {
                // Long names try two full-size cards, then two one point smaller, then two smaller
                // and wrapped from 660 up, and otherwise one card per row.
                count = 2;
            }
            else if (inner >= 2 * cardWidth(usual - 1))
            {
                count = 2;
                smallerNow = true;
            }
            else if (inner >= 660)
            {
                count = 2;
                smallerNow = true;
                wrapsNow = true;
            }
            else
            {
                count = 1;
            }
            // Never more columns than cards: one card always gets one column.
            count = Math.Min(count, real.Count);
            if (count == columns && smallerNow == smaller && wrapsNow == wraps && pairNow == pair)
            {
                return;
            }
            pair = pairNow;
            wraps = wrapsNow;
            smaller = smallerNow;
            columns = count;
            Shown();
        }
        // Layout follows the block's width; until the first report the block shows one column.
        block.SizeChanged += (_, size) => Resized(size.NewSize.Width);
        List<(ToggleButton Tick, string Key)> ticks = [];
        // The panel receiving the next card grid: the frame until the first header, then that
        // header's sheet.
        Panel picks = box;
        // The current card grid, reset at each header so the next card starts a new grid in that
        // sheet.
        Grid? under = null;
        Border? band = null;
        foreach (Option option in options)
        {
            // Note headers become explanatory text, with a standing line on the right when the
            // option has one.
            if (option.Header && option.Note)
            {
                TextBlock comment = new() { Classes = { "note" }, Text = option.Name, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(1, 0, 8, 7) };
                if (Standing(option) is { } kept)
                {
                    Grid.SetColumn(kept, 1);
                    box.Children.Add(new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children = { comment, kept },
                    });
                }
                else
                {
                    box.Children.Add(comment);
                }
                continue;
            }
            if (option.Header)
            {
                StackPanel given = new() { Children = { new TextBlock { Classes = { "grp" }, Text = Upper(option.Name) } } };
                // The two stacks go in at the first header, so cards before it sit above all the
                // sheets.
                if (blocks.Count == 0)
                {
                    box.Children.Add(stacks);
                }
                Border sheet = new() { Classes = { "grp", "inner" }, Child = given };
                band = sheet;
                blocks.Add(sheet);
                picks = given;
                under = null;
                continue;
            }
            // The rule is layered over the card grid in one panel, hidden until Shown decides it
            // is needed.
            if (under is null)
            {
                under = new Grid();
                Border rule = Ui.Ink(new Border { Width = 1, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 1, RuledGap, 9), IsVisible = false }, Border.BackgroundProperty, "SepInk");
                Panel body = new() { Children = { under, rule } };
                picks.Children.Add(body);
                sheets.Add((body, under, rule));
            }
            // An option without a tone uses the plain look.
            Tones.Look look = Tones.Of(option.Tone.Length > 0 ? option.Tone : "plain");
            Border tickBox = TickBox();
            tickBox.BorderBrush = look.BoxRim;
            tickBox.Background = look.Box;
            (bool starred, string ownName) = Starred(option.Name);
            TextBlock caption = new() { Text = ownName, Foreground = look.Ink, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(7, 0, 0, 0) };
            Grid.SetColumn(caption, 2);
            Grid mark = new() { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"), Children = { tickBox, caption } };
            if (starred)
            {
                Path star = Star(look.Ink);
                star.Margin = new Thickness(7, 0, 0, 0);
                Grid.SetColumn(star, 1);
                mark.Children.Add(star);
            }
            ToggleButton tick = new() { Classes = { "ptick" }, Content = mark };
            AutomationProperties.SetAutomationId(tick, "field_" + field.Id + "_" + option.Key);
            // The tooltip is the option's own tip, else its key when it has an installer, else the
            // field's tip.
            string tip = option.Tip.Length > 0 ? option.Tip : option.Installer ? option.Key : field.Tip;
            if (tip.Length > 0)
            {
                ToolTip.SetTip(tick, tip);
            }
            ticks.Add((tick, option.Key));
            Grid cardBody = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            cardBody.Children.Add(tick);
            if ((versions ? VersionButtons(field, option, namesFiles) : CardButtons(option)) is { } cardButtons)
            {
                Grid.SetColumn(cardButtons, 1);
                cardBody.Children.Add(cardButtons);
            }
            // A package card says what the inventory knows of it: the version installed, and the newest when behind.
            if (!versions && (option.Installer || option.Archive || option.Page) && PackageState?.Invoke(option.Key) is { Version.Length: > 0 } state)
            {
                (option.Running, option.Newest, option.Behind) = (state.Version, state.Newest, state.Newest.Length > 0 && state.Newest != state.Version);
                // The same words as a driver's standing, wrapped inside the card rather than run past it.
                WrapPanel standing = new() { ItemSpacing = 5, Margin = new Thickness(27, 0, 6, 5) };
                foreach ((string text, string kind, string tone) in StandingWords(option))
                {
                    TextBlock word = new() { Text = kind == "word" ? Lang.T(text) : text, Classes = { kind == "word" ? "badge" : kind == "number" ? "badgenumber" : "count" } };
                    if (tone.Length > 0)
                    {
                        word.Foreground = Tones.Of(tone).Ink;
                    }
                    standing.Children.Add(word);
                }
                AutomationProperties.SetAutomationId(standing, "standing");
                cardBody.RowDefinitions = new RowDefinitions("Auto,Auto");
                Grid.SetRow(standing, 1);
                Grid.SetColumnSpan(standing, 2);
                cardBody.Children.Add(standing);
            }
            Border card = new() { Classes = { "ptile" }, Child = cardBody, BorderBrush = look.Rim, Background = look.Wash };
            // Checked beats hover, which beats the rest state, for both the card and its tick box.
            void Painted()
            {
                bool on = tick.IsChecked == true;
                bool overThis = card.IsPointerOver;
                card.BorderBrush = on ? look.RimOn : overThis ? look.RimOver : look.Rim;
                card.Background = on ? look.WashOn : overThis ? look.WashOver : look.Wash;
                tickBox.BorderBrush = on ? look.FillRim : look.BoxRim;
                tickBox.Background = on ? look.Fill : look.Box;
            }
            tick.IsCheckedChanged += (_, _) => Painted();
            card.PointerEntered += (_, _) => Painted();
            card.PointerExited += (_, _) => Painted();
            cards.Add((card, tick, caption));
            faces.Add((card, option, band!));
            under.Children.Add(card);
        }
        // Applies the starting single-column layout before any size is known.
        Shown();
        // Registered so PageQuery changes re-filter this block.
        _sifters.Add(sift);
        // Filters at once only when a page or own query already has text.
        if (_pageQuery.Length > 0 || _queries.GetValueOrDefault(field.Id, "").Length > 0)
        {
            sift();
        }
        foreach ((ToggleButton tick, _) in ticks)
        {
            // Each click writes the whole set from every tick's state as one newline-separated
            // value.
            tick.Click += (_, _) => publish();
        }
        // A profile assigning one value of several checkboxes marks them all in a single write.
        Watch(field, () =>
        {
            HashSet<string> keys = _values.Picked(field);
            foreach ((ToggleButton tick, string key) in ticks)
            {
                tick.IsChecked = keys.Contains(key);
            }
        });
        TextBlock count = new() { Classes = { "count" } };
        // Counts only stored keys that have a card here, against the number of cards: 2 of 5, not
        // counting keys from elsewhere.
        Watch(field, () => count.Text = Lang.F("{0} из {1}", _values.Picked(field).Count(key => ticks.Any(item => item.Key == key)), ticks.Count));
        head.Children.Add(count);
        // Bulk buttons appear only for lists longer than three.
        if (ticks.Count > 3)
        {
            head.Children.Add(BulkAction("ВСЕ", "Отметить все, что в списке на виду.", true));
            head.Children.Add(BulkAction("СНЯТЬ", "Снять отметки со всего, что в списке на виду.", false));
        }
        // A refresh belongs next to the node's options, not hidden behind tick-only controls.
        if (field.Dynamic)
        {
            head.Children.Add(Refresh(node, field));
        }
        if (field.Filter)
        {
            TextBox search = new()
            {
                Classes = { "masks" },
                Width = 190, Height = 22, MinHeight = 22, Padding = new Thickness(7, 0), VerticalContentAlignment = VerticalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                PlaceholderText = Lang.T("поиск по списку"), Text = _queries.GetValueOrDefault(field.Id, "")
            };
            PixelGrid.Field(search);
            AutomationProperties.SetAutomationId(search, "search_" + field.Id);
            ToolTip.SetTip(search, Lang.T("Показать карточки, в названии которых есть каждое набранное слово. Отметки спрятанных карточек остаются."));
            // The query is stored before sifting, so a rebuild restores both the text and the
            // filter.
            search.TextChanged += (_, _) => { _queries[field.Id] = search.Text ?? ""; sift(); };
            head.Children.Add(search);
        }
        return block;

        Button BulkAction(string word, string tip, bool on)
        {
            Button button = new() { Classes = { "small" }, Content = Lang.T(word), VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(button, Lang.T(tip));
            button.Click += (_, _) =>
            {
                // Only visible cards are touched; picks on cards hidden by a search stay as they
                // were, and the value is written in card order.
                HashSet<string> touched = [.. faces.Where(face => face.Card.IsVisible).Select(face => face.Option.Key)];
                HashSet<string> set = _values.Picked(field);
                if (on)
                {
                    set.UnionWith(touched);
                }
                else
                {
                    set.ExceptWith(touched);
                }
                _values.Set(field, string.Join('\n', ticks.Where(item => set.Contains(item.Key)).Select(item => item.Key)));
            };
            return button;
        }

        // A card is visible only when it matches both its own query and the page query; a sheet
        // stays visible only when it holds a visible card.
        void sift()
        {
            string[] ownWords = Search.Words(_queries.GetValueOrDefault(field.Id, ""));
            string[] pageWords = Search.Words(_pageQuery);
            HashSet<Border> inBlock = [];
            bool shown = false;
            foreach ((Border card, Option option, Border sheet) in faces)
            {
                bool matches = Search.Matches(option, ownWords) && Search.Matches(option, pageWords);
                card.IsVisible = matches;
                if (matches)
                {
                    shown = true;
                    if (sheet is not null)
                    {
                        inBlock.Add(sheet);
                    }
                }
            }
            foreach (Border sheet in blocks)
            {
                sheet.IsVisible = inBlock.Contains(sheet);
            }
            // Visibility changed, so the sheets must be redistributed even if the pairing did not.
            stacked = null;
            Shown();
            // The block hides only when a page query is active and nothing matched; its own query
            // alone never hides it, so its search box stays reachable.
            block.IsVisible = shown || pageWords.Length == 0;
        }

        void publish()
        {
            _values.Set(field, string.Join('\n', ticks.Where(item => item.Tick.IsChecked == true).Select(item => item.Key)));
        }
    }

    /// <summary>
    /// Presets whose own condition fails are left out.
    /// </summary>
    private Control Sets(Node node, Field field)
    {
        WrapPanel row = new() { Orientation = Orientation.Horizontal };
        foreach (Preset preset in field.Presets.Where(preset => InSight(preset.VisibleWhen)))
        {
            (bool starred, string ownName) = Starred(preset.Name);
            object face = Upper(ownName);
            if (starred)
            {
                Path star = Icons.Sign("star");
                Ui.Ink(Ui.Ink(star, Avalonia.Controls.Shapes.Shape.StrokeProperty, "AmberInk"), Avalonia.Controls.Shapes.Shape.FillProperty, "AmberInk");
                face = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { star, new TextBlock { Text = Upper(ownName) } } };
            }
            void Press()
            {
                // Carried is worked out before Press writes values, then stored so Offer can land
                // those picks when the matching dynamic list arrives.
                Dictionary<string, List<string>> carried = Presets.Carried(preset, _values, node.Fields, target => ListOf(node, target));
                Presets.Press(preset, _values, target => ListOf(node, target));
                foreach ((string id, List<string> list) in carried)
                {
                    _carried[id] = list;
                }
            }
            Button button;
            // A preset with state becomes a toggle that shows whether its values are currently in
            // force.
            if (Presets.HasState(preset))
            {
                ToggleButton toggle = new() { Classes = { "switch" }, Content = face, Margin = new Thickness(0, 0, 4, 4), FontWeight = FontWeight.SemiBold };
                button = toggle;
                toggle.Click += (_, _) =>
                {
                    Press();
                    // The click flips the toggle itself; repaint sets it back to what IsActive
                    // says after the press.
                    repaint();
                };
                foreach (string id in Presets.Watched(preset))
                {
                    Field? watched = _values.Find(id);
                    if (watched is not null)
                    {
                        // The toggle repaints whenever any field the preset watches changes.
                        Watch(watched, repaint);
                    }
                }
                void repaint() => toggle.IsChecked = Presets.IsActive(preset, _values);
                repaint();
            }
            else
            {
                Button plain = new() { Classes = { "small" }, Content = face, Margin = new Thickness(0, 0, 4, 4) };
                button = plain;
                plain.Click += (_, _) => Press();
            }
            AutomationProperties.SetAutomationId(button, "set_" + field.Id + "_" + preset.Id);
            if (preset.Tip.Length > 0)
            {
                ToolTip.SetTip(button, preset.Tip);
            }
            row.Children.Add(button);
        }
        return row;
    }

    /// <summary>
    /// Gives static options, the cached list for the current key, or an empty list; unlike
    /// OptionsOf it starts no request.
    /// </summary>
    private IEnumerable<Option> ListOf(Node node, Field field)
    {
        if (!field.Dynamic)
        {
            return field.Options;
        }
        if (!_lists.TryGet(ListKey(node, field), out (List<Option> Options, string Error) kept))
        {
            return new List<Option>();
        }
        return kept.Options;
    }

    private Button Refresh(Node node, Field field)
    {
        Button button = new()
        {
            Classes = { "small" }, Content = Lang.T("ОБНОВИТЬ СПИСОК"), VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(button, Lang.T("Спросить этот список заново сейчас. Отметки остаются."));
        AutomationProperties.SetAutomationId(button, "refresh_" + field.Id);
        button.Click += (_, _) =>
        {
            // Dropping the cached list makes the rebuild miss in OptionsOf and ask again.
            _lists.Remove(ListKey(node, field));
            _rebuild();
        };
        return button;
    }

    /// <summary>
    /// Each option with apps toggles all of them in the target field at once; an unknown target
    /// gives an empty row.
    /// </summary>
    private Control GroupButtons(Field field)
    {
        WrapPanel row = new() { Orientation = Orientation.Horizontal };
        if (_values.Find(field.Target) is not { } target)
        {
            return row;
        }
        List<(ToggleButton button, List<string> apps)> buttons = [];
        foreach (Option item in field.Options.Where(option => option.Apps.Count > 0))
        {
            ToggleButton button = new()
            {
                Classes = { "switch" },
                Content = $"{item.Name} ({item.Apps.Count})", Margin = new Thickness(0, 0, 4, 4),
            };
            if (item.Tip.Length > 0)
            {
                ToolTip.SetTip(button, item.Tip);
            }
            List<string> apps = item.Apps;
            button.Click += (_, _) =>
            {
                HashSet<string> set = _values.Picked(target);
                // All apps already picked removes them; otherwise the missing ones are added.
                if (apps.All(set.Contains))
                {
                    set.ExceptWith(apps);
                }
                else
                {
                    set.UnionWith(apps);
                }
                // Keys follow the target's option order, with picks outside it appended: options
                // a, b, c and picks {c, x, a} give "a\nc\nx".
                IEnumerable<string> ordered = target.Options.Select(item => item.Key).Where(set.Contains).Concat(set.Except(target.Options.Select(item => item.Key)));
                _values.Set(target, string.Join('\n', ordered));
            };
            buttons.Add((button, apps));
            row.Children.Add(button);
        }
        Watch(target, () =>
        {
            HashSet<string> set = _values.Picked(target);
            foreach ((ToggleButton button, List<string> apps) in buttons)
            {
                // A button is on only while every app it lists is picked.
                button.IsChecked = apps.All(set.Contains);
            }
        });
        return row;
    }

    /// <summary>
    /// One-line boxes get the pixel-grid sizing; multi-line ones accept Enter, wrap, and grow from
    /// 18 per row up to 320.
    /// </summary>
    private TextBox TextBox(Field field, int lines)
    {
        TextBox box = new()
        {
            PlaceholderText = field.Placeholder,
            Classes = { "masks" }, MinHeight = 24, Padding = new Thickness(8, 2), VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 4),
        };
        if (lines == 1)
        {
            PixelGrid.Field(box);
        }
        if (lines > 1)
        {
            box.AcceptsReturn = true;
            box.TextWrapping = TextWrapping.Wrap;
            box.MinHeight = 18 * lines;
            box.MaxHeight = 320;
        }
        AutomationProperties.SetAutomationId(box, "field_" + field.Id);
        if (field.Tip.Length > 0)
        {
            ToolTip.SetTip(box, field.Tip);
        }
        // Every keystroke is written to Values.
        box.TextChanged += (_, _) => _values.Set(field, box.Text ?? "");
        Watch(field, () =>
        {
            // The text is replaced only when it differs, so the repaint from the box's own write
            // leaves the caret alone.
            if ((box.Text ?? "") != _values.Get(field))
            {
                box.Text = _values.Get(field);
            }
        });
        return box;
    }

    private TextBox NumberBox(Field field)
    {
        // A missing or non-positive step means 1.
        double step = field.Step is > 0 ? field.Step.Value : 1;
        TextBox box = new() { Width = 120, HorizontalAlignment = HorizontalAlignment.Left, Classes = { "masks" }, Height = 24, MinHeight = 24, Padding = new Thickness(8, 0), VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 4) };
        AutomationProperties.SetAutomationId(box, "field_" + field.Id);
        if (field.Tip.Length > 0)
        {
            ToolTip.SetTip(box, field.Tip);
        }
        PixelGrid.Field(box);

        // The invariant culture writes a plain number even where a thousands separator or a comma as decimal
        // separator is the local norm, so window.json and ini files stay readable on every machine.
        string Clamp(double number)
        {
            // With Min 0 and Max 10, 12.5 is stored as "10"; 0.1234567 within range is written as
            // "0.123457".
            if (field.Min is { } low && number < low)
            {
                number = low;
            }
            if (field.Max is { } high && number > high)
            {
                number = high;
            }
            return number.ToString("0.######", CultureInfo.InvariantCulture);
        }
        void Commit()
        {
            // A comma is read as a decimal point, so "2,5" stores 2.5.
            if (double.TryParse((box.Text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
            {
                _values.Set(field, Clamp(number));
            }
            // Also on error: empty text means the default again, otherwise the screen keeps the typed garbage.
            box.Text = _values.Get(field);
        }
        void Step(int direction)
        {
            // A stored value that does not parse steps from 0.
            if (!double.TryParse(_values.Get(field), NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
            {
                number = 0;
            }
            // Rounding to 6 places keeps 0.2 + 0.1 stored as 0.3 instead of a long binary
            // fraction.
            _values.Set(field, Clamp(Math.Round(number + direction * step, 6)));
        }
        box.LostFocus += (_, _) => Commit();
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Commit();
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                // Commit runs first, so typed text becomes the base the step starts from.
                Commit();
                Step(1);
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                Commit();
                Step(-1);
                e.Handled = true;
            }
        };
        Watch(field, () =>
        {
            // While the box is focused it is overwritten only by a differing value.
            if (!box.IsFocused || (box.Text ?? "") != _values.Get(field))
            {
                box.Text = _values.Get(field);
            }
        });
        return box;
    }

    /// <summary>
    /// Node, field, each dependency value and the source folder joined by bars: node n, field f,
    /// values 1 and 2, source src give "n|f|1|2|src"; any change to them makes a new key and a new
    /// request.
    /// </summary>
    private string ListKey(Node node, Field field) =>
        node.Id + "|" + field.Id + "|" + string.Join("|", field.DependsOn.Select(_values.Get)) + "|" + Folders?.Invoke().Source;

    /// <summary>
    /// Returns the options with null when ready, the options with an error row when the read
    /// failed, or an empty list with a reading note while a request runs.
    /// </summary>
    private (List<Option> Options, Control? Shown) OptionsOf(Node node, Field field)
    {
        if (!field.Dynamic)
        {
            return (field.Options, null);
        }
        string key = ListKey(node, field);
        if (_lists.TryGet(key, out (List<Option> Options, string Error) kept))
        {
            if (kept.Error.Length == 0)
            {
                // Every successful read offers defaults or carried preset picks again.
                Offer(field, kept.Options);
                return (kept.Options, null);
            }
            // Asking again drops the failed entry and rebuilds, which starts a fresh request.
            Button again = new() { Classes = { "small" }, Content = Upper(Lang.T("Спросить ещё раз")), Margin = new Thickness(8, 0, 0, 0) };
            again.Click += (_, _) =>
            {
                _lists.Remove(key);
                _rebuild();
            };
            // The wrap is capped on purpose: a raw stderr line from a crash trace has no break
            // point in any reasonable window, and a page as wide as its longest character run
            // pushed every control off the window and scrolled the whole screen sideways.
            return (kept.Options, new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new TextBlock { Classes = { "note", "warn" }, Text = Lang.F("список не получен: {0}", kept.Error),
                        TextWrapping = TextWrapping.Wrap, MaxWidth = 620, VerticalAlignment = VerticalAlignment.Center },
                    again,
                }
            });
        }
        // Only the first miss for a key starts Ask; the task is not awaited, its result comes back
        // through a rebuild.
        if (_asking.Add(key))
        {
            _ = Ask(node, field, key);
        }
        return ([], new TextBlock { Classes = { "note" }, Text = Lang.T("читаю список…") });
    }

    /// <summary>
    /// Carried preset picks take precedence over defaults and are used once.
    /// </summary>
    private void Offer(Field field, List<Option> options)
    {
        if (_carried.Remove(field.Id, out List<string>? carried))
        {
            Presets.Land(_values, field, carried, options);
            return;
        }
        // Defaults are offered as one newline-separated value, the same form the tick blocks
        // write.
        List<string> defaults = [.. options.Where(option => option.Default && !option.Header).Select(option => option.Key)];
        if (defaults.Count > 0)
        {
            _values.Offer(field, string.Join('\n', defaults));
        }
    }

    /// <summary>
    /// Values and folders are read before waiting for the lane, so the request describes the state
    /// when it was asked for.
    /// </summary>
    private async Task Ask(Node node, Field field, string key)
    {
        string values = _values.ForDoor(node);
        (string source, string target) = Folders?.Invoke() ?? ("", "");
        Asked++;
        await _lane.WaitAsync();
        (List<Option> Options, string Error) answer;
        try
        {
            answer = await Door.Options(node.Id, field.Id, values, source, target);
        }
        finally
        {
            // The lane is released even if the call throws, so later asks are not blocked.
            _lane.Release();
        }
        // Cache and value updates run on the UI thread, where every other reader of this state
        // runs.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _asking.Remove(key);
            _lists.Put(key, answer.Options, answer.Error, field.CacheSeconds);
            // The list is cached under its key regardless, but offered only when the key is still
            // current; values may have changed while waiting.
            if (ListKey(node, field) == key)
            {
                Offer(field, answer.Options);
            }
            // The rebuild lets OptionsOf find the new list in the cache and replace the reading
            // note.
            _rebuild();
        });
    }
}
