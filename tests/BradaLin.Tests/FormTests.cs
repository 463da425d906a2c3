using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using BradaLin.Core;
using BradaLin.Views;

namespace BradaLin.Tests;

// A page's form built headless as the window builds it, pressed through its own controls.
public class FormTests
{
    const string Tweaks = """
        { "id": "tweaks", "operations": [ { "id": "apply", "runs": true, "fields": [
          { "id": "channel", "kind": "tabs", "default": "stable", "options": [ { "value": "stable" }, { "value": "beta" } ] },
          { "id": "use_proxy", "kind": "checkbox", "label": "Proxy", "default": false },
          { "id": "quiet", "kind": "checkbox", "label": "Quiet", "default": false },
          { "id": "proxy_host", "kind": "text", "label": "Host", "visible_when": { "use_proxy": true } },
          { "id": "log_level", "kind": "select", "label": "Log", "default": "info", "hidden_when": { "quiet": true },
            "options": [ { "value": "info" }, { "value": "debug" } ] },
          { "id": "scope", "kind": "radio", "label": "Scope", "default": "machine", "options": [ { "value": "machine" }, { "value": "user" } ] },
          { "id": "timeout", "kind": "number", "label": "Timeout", "default": 60 },
          { "id": "notes", "kind": "textarea", "label": "Notes" },
          { "id": "readme", "kind": "markdown_editor", "label": "Readme" } ] } ] }
        """;

    const string Apps = """
        { "id": "apps", "filter": true, "operations": [ { "id": "install", "runs": true, "fields": [
          { "id": "app_sets", "kind": "profile_buttons", "presets": [
            { "id": "basic", "label": "Basic", "values": { "apps": ["7zip.7zip", "Mozilla.Firefox"] } },
            { "id": "more", "label": "More", "toggle": { "apps": ["Google.Chrome"] } } ] },
          { "id": "app_groups", "kind": "toggle_buttons", "target": "apps",
            "options": [ { "value": "browsers", "label": "Browsers", "apps": ["Mozilla.Firefox", "Google.Chrome"] } ] },
          { "id": "apps", "kind": "checkboxes", "label": "Programs", "min_selected": 2, "filter": true, "options": [
            { "value": "Mozilla.Firefox", "label": "Firefox", "installer": true, "archive": true, "page": true },
            { "value": "Google.Chrome", "label": "Chrome", "installer": true },
            { "value": "7zip.7zip", "label": "7-Zip", "installer": true } ] } ] } ] }
        """;

    sealed class Screen
    {
        public required Values Values;
        public required Form Form;
        public required Node Node;
        public int Rebuilds;
        public Control Root = new Panel();

        // What the window does on a rebuild: forget the painters, build again.
        public Screen Build()
        {
            Form.Forget();
            StackPanel root = new();
            root.Children.Add(Form.Build(Node, out Control? bands));
            if (bands is not null)
            {
                root.Children.Add(bands);
            }
            new Window { Content = root, Width = 1000, Height = 800 }.Show();
            Root = root;
            return this;
        }

        public T Get<T>(string id) where T : Control =>
            Root.GetLogicalDescendants().OfType<T>().Single(one => AutomationProperties.GetAutomationId(one) == id);

        public bool Has(string id) => Root.GetLogicalDescendants().OfType<Control>().Any(one => AutomationProperties.GetAutomationId(one) == id);
    }

    static Screen Open(string json)
    {
        Page page = ValuesTests.PageOf(json);
        Values values = new ValueStore(null).Of(page);
        Screen? screen = null;
        screen = new Screen { Values = values, Node = page.Operations[0], Form = new Form(values, () => screen!.Rebuilds++) };
        return screen.Build();
    }

    static void Press(Button button)
    {
        if (button is ToggleButton toggle)
        {
            toggle.IsChecked = toggle.IsChecked != true;
        }
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    // The box tells of its new text on the dispatcher.
    static void Type(TextBox box, string text)
    {
        box.Text = text;
        Dispatcher.UIThread.RunJobs();
    }

    // A card is the tile around its tick.
    static Border Card(Screen screen, string key) =>
        screen.Get<ToggleButton>("field_apps_" + key).GetLogicalAncestors().OfType<Border>().First(one => one.Classes.Contains("ptile"));

    [AvaloniaFact]
    public void EveryKind_WritesItsValue_AndConditionsShowAndHideFields()
    {
        Screen screen = Open(Tweaks);
        Assert.Empty(screen.Form.Unknown);
        Assert.False(screen.Has("field_proxy_host"));
        Press(screen.Get<ToggleButton>("field_channel_beta"));
        Press(screen.Get<ToggleButton>("field_scope_user"));
        Type(screen.Get<TextBox>("field_notes"), "line");
        Assert.Equal(("beta", "user", "line"), (screen.Values.Get("channel"), screen.Values.Get("scope"), screen.Values.Get("notes")));
        Press(screen.Get<ToggleButton>("field_use_proxy"));
        Press(screen.Get<ToggleButton>("field_quiet"));
        Assert.Equal("true", screen.Values.Get("use_proxy"));
        Assert.Equal(2, screen.Rebuilds);
        screen.Build();
        Type(screen.Get<TextBox>("field_proxy_host"), "proxy:3128");
        Assert.Equal("proxy:3128", screen.Values.Get("proxy_host"));
        Assert.False(screen.Has("field_log_level"));
        Assert.True(screen.Get<ToggleButton>("field_channel_beta").IsChecked);
    }

    [AvaloniaFact]
    public void PageSearch_HidesCardsWhoseNamesMissAWord()
    {
        Screen screen = Open(Apps);
        screen.Form.PageQuery = "fire";
        Assert.True(Card(screen, "Mozilla.Firefox").IsVisible);
        Assert.False(Card(screen, "Google.Chrome").IsVisible);
        screen.Form.PageQuery = "";
        Type(screen.Get<TextBox>("search_apps"), "zip");
        Assert.False(Card(screen, "Mozilla.Firefox").IsVisible);
        Assert.True(Card(screen, "7zip.7zip").IsVisible);
    }

    [AvaloniaFact]
    public void Ticks_WriteTheirKeysInTheListsOrder()
    {
        Screen screen = Open(Apps);
        Press(screen.Get<ToggleButton>("field_apps_7zip.7zip"));
        Press(screen.Get<ToggleButton>("field_apps_Google.Chrome"));
        Assert.Equal("Google.Chrome\n7zip.7zip", screen.Values.Get("apps"));
    }

    [AvaloniaFact]
    public void Presets_SetOrToggleTheirValues_AndStayLitWhileTheyHold()
    {
        Screen screen = Open(Apps);
        ToggleButton basic = screen.Get<ToggleButton>("set_app_sets_basic"), more = screen.Get<ToggleButton>("set_app_sets_more");
        Assert.False(basic.IsChecked);
        Press(basic);
        Assert.Equal("7zip.7zip\nMozilla.Firefox", screen.Values.Get("apps"));
        Assert.True(screen.Get<ToggleButton>("field_apps_7zip.7zip").IsChecked);
        // A toggle adds its keys in the list's order, then takes them away; a set holds in any order.
        Press(more);
        Assert.Equal("Mozilla.Firefox\nGoogle.Chrome\n7zip.7zip", screen.Values.Get("apps"));
        Assert.False(basic.IsChecked);
        Press(more);
        Assert.Equal("Mozilla.Firefox\n7zip.7zip", screen.Values.Get("apps"));
        Assert.True(basic.IsChecked);
    }

    [AvaloniaFact]
    public void CardButtons_OnlyForTheFilesAnOptionNames_AndABehindPackageNamesTheNewest()
    {
        const string Gpu = """
            { "id": "gpu", "operations": [ { "id": "gpu_drivers", "runs": true, "fields": [
              { "id": "driver_versions", "kind": "checkboxes", "card_actions": "vendor", "label": "Versions", "options": [
                { "value": "572.16", "label": "572.16", "installer_id": "572.16-setup" },
                { "value": "566.36", "label": "566.36", "installer_id": "566.36-setup", "portable_id": "566.36-zip" } ] } ] } ] }
            """;
        Screen versions = Open(Gpu);
        Assert.True(versions.Has("card_portable_566.36-zip"));
        Assert.False(versions.Has("card_portable_"));

        Page page = ValuesTests.PageOf(Apps);
        Values values = new ValueStore(null).Of(page);
        Screen screen = new Screen
        {
            Values = values, Node = page.Operations[0],
            Form = new Form(values, () => { })
            {
                PackageState = id => id == "Mozilla.Firefox" ? new Door.PackageState { Id = id, Version = "130.0", Newest = "131.0" } : null,
            },
        }.Build();
        Assert.False(screen.Has("card_archive_Google.Chrome"));
        Panel standing = Card(screen, "Mozilla.Firefox").GetLogicalDescendants().OfType<Panel>()
            .Single(one => AutomationProperties.GetAutomationId(one) == "standing");
        Assert.Equal(["130.0", "131.0"], standing.Children.OfType<TextBlock>().Select(one => one.Text).Where(text => text!.Contains('.')));
    }

    // Waits for the worker stand-in's answer the way the window does: on the dispatcher.
    static void Answered(Screen screen)
    {
        for (int wait = 0; screen.Form.Asking && wait < 1000; wait++)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
        Assert.False(screen.Form.Asking);
    }

    [AvaloniaFact]
    public void DynamicList_IsAskedOnce_OffersItsDefault_AndIsAskedAgainOnRefreshOrDependency()
    {
        const string Gpu = """
            { "id": "gpu", "operations": [ { "id": "gpu_drivers", "runs": true, "fields": [
              { "id": "driver_channel", "kind": "tabs", "default": "stable", "options": [ { "value": "stable" }, { "value": "beta" } ] },
              { "id": "gpu_vendor", "kind": "radio", "default": "nvidia", "options": [ { "value": "nvidia" }, { "value": "amd" } ] },
              { "id": "driver_versions", "kind": "checkboxes", "card_actions": "vendor", "options_source": "vendor_versions",
                "depends_on": ["gpu_vendor", "driver_channel"], "cache_seconds": 120 } ] } ] }
            """;
        Screen screen = Open(Gpu);
        Assert.Equal(1, screen.Form.Asked);
        Answered(screen);
        string offered = screen.Values.Get("driver_versions");
        Assert.StartsWith("nvidia-", offered);
        screen.Build();
        Assert.Equal(1, screen.Form.Asked);
        Assert.True(screen.Get<ToggleButton>("field_driver_versions_" + offered).IsChecked);
        // The user's pick stands when the list comes again.
        Press(screen.Get<ToggleButton>("field_driver_versions_" + offered));
        Press(screen.Get<Button>("refresh_driver_versions"));
        screen.Build();
        Answered(screen);
        Assert.Equal(2, screen.Form.Asked);
        Assert.Equal("", screen.Values.Get("driver_versions"));
        Press(screen.Get<ToggleButton>("field_gpu_vendor_amd"));
        screen.Build();
        Answered(screen);
        Assert.Equal(3, screen.Form.Asked);
        screen.Build();
        Assert.True(screen.Has("field_driver_versions_amd-24.12.1"));
    }
}
