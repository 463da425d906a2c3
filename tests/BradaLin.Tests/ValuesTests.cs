/*
 * Tests the page value rules without a window: Values learns defaults from the field definitions,
 * Set and Offer tell user edits apart from suggested values, ForDoor builds the JSON that a run
 * sends, ChangedOf and TooFew compare values against defaults and minimums, and ValueStore keeps
 * one Values per page while carrying shared field ids from page to page. Pages are read from
 * snake_case JSON, and PageOf links every operation back to its page the way the loader does.
 * Smaller tests cover list expiry, preset carrying, column splitting and version card file names.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BradaLin.Core;

namespace BradaLin.Tests;

// The rules of a page's values as the window uses them: defaults, offers, what a run sends.
public class ValuesTests
{
    /// <summary>
    /// SnakeCaseLower maps keys such as min_selected onto their properties, and case-insensitive
    /// reading accepts any casing of those keys.
    /// </summary>
    static readonly JsonSerializerOptions Snake = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The null-forgiving result relies on the JSON being an object, which holds for every literal
    /// in this file.
    /// </summary>
    internal static T Read<T>(string json) => JsonSerializer.Deserialize<T>(json, Snake)!;

    // A page as the loader links it: every node knows its page.
    internal static Page PageOf(string json)
    {
        Page page = Read<Page>(json);
        foreach (Node node in page.Operations)
        {
            // These tests skip the loader, so they set the link from each node to its page
            // themselves.
            node.Page = page;
        }
        return page;
    }

    /// <summary>
    /// A page with fixed edition and language values and two choices, with pro chosen. Its one
    /// operation has a field of each kind: text, checkbox, number, a checkbox list needing at least
    /// two items, a radio whose default is marked on an option, and profile buttons.
    /// </summary>
    internal const string Answer = """
        { "id": "edition", "fixed": { "edition": "Pro", "language": "ru-RU" }, "chosen": "pro",
          "choices": [ { "id": "home", "values": { "edition": "Home" } }, { "id": "pro", "values": { "edition": "Pro" } } ],
          "operations": [ { "id": "make", "runs": true, "fields": [
            { "id": "computer_name", "kind": "text", "default": "DESKTOP-1" },
            { "id": "quiet", "kind": "checkbox", "default": false },
            { "id": "timeout", "kind": "number", "default": 60 },
            { "id": "apps", "kind": "checkboxes", "min_selected": 2, "default": ["a", "b"],
              "options": [ { "value": "a" }, { "value": "b" }, { "value": "c" } ] },
            { "id": "scope", "kind": "radio", "options": [ { "value": "machine" }, { "value": "user", "default": true } ] },
            { "id": "sets", "kind": "profile_buttons" } ] } ] }
        """;

    /// <summary>
    /// Takes a fresh store with no shared ids, gets this page's Values and learns the operation's
    /// defaults; most tests start from this state.
    /// </summary>
    static (Page Page, Node Node, Values Values) Learned()
    {
        Page page = PageOf(Answer);
        Node node = page.Operations[0];
        Values values = new ValueStore(null).Of(page);
        values.Learn(node.Fields);
        return (page, node, values);
    }

    [Fact]
    public void Learn_TakesEachKindsDefault()
    {
        (_, Node node, Values values) = Learned();
        Assert.Equal("DESKTOP-1", values.Get("computer_name"));
        // Find returns the Field itself, which IsOn and Picked take in place of an id.
        Assert.False(values.IsOn(values.Find("quiet")!));
        // The number default 60 reads back as the text 60, because values are held as strings.
        Assert.Equal("60", values.Get("timeout"));
        Assert.True(values.Picked(values.Find("apps")!).SetEquals(["a", "b"]));
        // The radio's default comes from the option marked default, since the field itself has
        // none.
        Assert.Equal("user", values.Get("scope"));
        // An id no field holds reads as the page's fixed value.
        Assert.Equal("ru-RU", values.Get("language"));
    }

    [Fact]
    public void Set_RaisesChangedOnlyOnARealChange()
    {
        (_, _, Values values) = Learned();
        List<string> heard = [];
        values.Changed += heard.Add;
        // Setting a value equal to the current one is not a change, so only the second Set is
        // heard.
        values.Set(values.Find("computer_name")!, "DESKTOP-1");
        values.Set(values.Find("computer_name")!, "PC");
        Assert.Equal(["computer_name"], heard);
    }

    [Fact]
    public void Offer_FillsAnUntouchedFieldButNeverOneTheUserSet_UntilReset()
    {
        (_, _, Values values) = Learned();
        Field scope = values.Find("scope")!, apps = values.Find("apps")!;
        // The user has not touched scope, so the offer takes.
        values.Offer(scope, "machine");
        Assert.Equal("machine", values.Get(scope));
        values.Set(apps, "c");
        // apps was set by the user, so this offer is ignored; a list value is held as
        // newline-separated items.
        values.Offer(apps, "a\nb");
        Assert.Equal("c", values.Get(apps));
        // Reset puts apps back to its default a\nb and clears the user's claim on it, so the next
        // offer, b, is accepted.
        values.Reset([apps]);
        Assert.Equal("a\nb", values.Get(apps));
        values.Offer(apps, "b");
        Assert.Equal("b", values.Get(apps));
    }

    [Fact]
    public void ForDoor_SendsTypedFieldsAndTheChosenFixedValues()
    {
        ValueStore store = new(null);
        Page page = PageOf(Answer);
        Node node = page.Operations[0];
        Values values = store.Of(page);
        values.Learn(node.Fields);
        // A checkbox value is the text true or false.
        values.Set(values.Find("quiet")!, "true");
        // The window switches a choice, then opens the page again.
        Assert.True(page.Choose("home"));
        // The page is opened again after the choice, as the window does, before its values are
        // sent.
        store.Open(page);
        // The sent JSON joins the fixed values, taken after the choice, with each field in the
        // JSON type of its kind: a checkbox as a bool, a number as a number, a list as an array.
        JsonNode sent = JsonNode.Parse(values.ForDoor(node))!;
        Assert.Equal("Home", (string?)sent["edition"]);
        Assert.Equal("ru-RU", (string?)sent["language"]);
        Assert.True((bool)sent["quiet"]!);
        Assert.Equal(60, (double)sent["timeout"]!);
        Assert.Equal(new string?[] { "a", "b" }, sent["apps"]!.AsArray().Select(key => (string?)key));
        // Profile buttons hold no value, so sets does not appear in the JSON.
        Assert.Null(sent["sets"]);
        // One version's run: the field holds just that id for this run.
        JsonNode one = JsonNode.Parse(values.ForDoor(node, "driver_versions", "572.16"))!;
        Assert.Equal("572.16", (string?)one["driver_versions"]);
    }

    [Fact]
    public void ChangedOf_NamesOnlyFieldsAwayFromTheirDefaults()
    {
        (_, Node node, Values values) = Learned();
        // a\nc differs from the default a, b, while timeout is set to its own default of 60, so
        // only apps is named.
        values.Set(values.Find("apps")!, "a\nc");
        values.Set(values.Find("timeout")!, "60");
        // ChangedOf shows a list's items joined by a comma and a space.
        Assert.Equal(new Dictionary<string, string> { ["apps"] = "a, c" }, values.ChangedOf(node));
        // The extra pair replaces one entry even when that field is at its default, as timeout is
        // here.
        Assert.Equal("x", values.ChangedOf(node, "timeout", "x")["timeout"]);
    }

    [Fact]
    public void AGuestBesideACard_SendsTheHostsFieldsAsTheCardShowsThem()
    {
        // drivers holds the fields; one sits beside drivers with no fields of its own; lost names
        // a host that is not on this page.
        Page page = PageOf("""
            { "id": "gpu", "operations": [
              { "id": "drivers", "fields": [ { "id": "proxy", "kind": "text" },
                { "id": "versions", "kind": "checkboxes", "options": [ { "value": "a", "default": true }, { "value": "b" } ] } ] },
              { "id": "one", "beside": "drivers" }, { "id": "lost", "beside": "gone" } ] }
            """);
        Values values = new ValueStore(null).Of(page);
        values.Learn(page.Operations[0].Fields);
        values.Set(values.Find("proxy")!, "proxy.example.org:3128");
        Node guest = page.Operations[1];
        JsonNode sent = JsonNode.Parse(values.ForDoor(guest))!;
        Assert.Equal("proxy.example.org:3128", (string?)sent["proxy"]);
        // versions sends just a, the option marked default, because the guest sends the host's
        // values.
        Assert.Equal(new string?[] { "a" }, sent["versions"]!.AsArray().Select(key => (string?)key));
        // Only proxy differs from its default, so it is the one change named for the guest.
        Assert.Equal(new Dictionary<string, string> { ["proxy"] = "proxy.example.org:3128" }, values.ChangedOf(guest));
        // A version's own button: that one version replaces the ticked ones for this run.
        JsonNode one = JsonNode.Parse(values.ForDoor(guest, "versions", "b"))!;
        Assert.Equal(new string?[] { "b" }, one["versions"]!.AsArray().Select(key => (string?)key));
        // A guest whose host is not on the page sends nothing of another card.
        Assert.Equal("{}", values.ForDoor(page.Operations[2]));
    }

    [Fact]
    public void TooFew_FindsAVisibleListBelowItsMinimum()
    {
        (_, Node node, Values values) = Learned();
        // With the defaults a and b, apps meets its minimum of two.
        Assert.Null(values.TooFew(node, _ => true));
        values.Set(values.Find("apps")!, "a");
        // A single item is below the minimum, so TooFew returns that field.
        Assert.Equal("apps", values.TooFew(node, _ => true)?.Id);
        // A list out of sight does not stop the run.
        Assert.Null(values.TooFew(node, field => field.Id != "apps"));
    }

    [Fact]
    public void ValueStore_KeepsEachPageAndCarriesSharedFieldsAcross()
    {
        // computer_name is shared, so a value set on one page becomes the starting value of that
        // field on another page.
        ValueStore store = new(["computer_name"]);
        // The same page JSON with a different id, which must give a different store key.
        Page first = PageOf(Answer), second = PageOf(Answer.Replace("\"edition\", \"fixed\"", "\"account\", \"fixed\""));
        Assert.NotEqual(ValueStore.KeyOf(first), ValueStore.KeyOf(second));
        Values here = store.Of(first);
        here.Learn(first.Operations[0].Fields);
        here.Set(here.Find("computer_name")!, "PC-7");
        here.Set(here.Find("timeout")!, "30");
        // Of returns the same Values instance for the same page, so edits last while the user
        // moves between pages.
        Assert.Same(here, store.Of(first));
        store.Open(second);
        Values there = store.Of(second);
        there.Learn(second.Operations[0].Fields);
        Assert.Equal("PC-7", there.Get("computer_name"));
        // timeout is not shared, so the second page keeps its own default of 60 instead of 30.
        Assert.Equal("60", there.Get("timeout"));
    }

    [Fact]
    public void ListMemory_DropsExpiredListsOnSelectionAndTimedListsAfterARun()
    {
        ListMemory lists = new();
        // Arguments are the key, the options, an error text and a lifetime in seconds: short
        // expires after 0.05 s, timed after 120 s, and kept has 0 and carries an error.
        lists.Put("short", [new Option()], "", 0.05);
        lists.Put("timed", [], "", 120);
        lists.Put("kept", [], "no source", 0);
        Thread.Sleep(120);
        // Reading does not check the deadline, so short is still found after 120 ms, until
        // DropExpired runs.
        Assert.True(lists.TryGet("short", out _));
        // True because one list was dropped; the second call finds nothing expired and returns
        // false.
        Assert.True(lists.DropExpired());
        Assert.False(lists.TryGet("short", out _));
        Assert.False(lists.DropExpired());
        // After a run the list with a 120 s lifetime goes, while kept, with 0, stays with its
        // error text.
        Assert.True(lists.DropAfterRun());
        Assert.False(lists.TryGet("timed", out _));
        Assert.True(lists.TryGet("kept", out var kept));
        Assert.Equal("no source", kept.Error);
    }

    [Fact]
    public void Presets_CarryWhatALoadingListShouldHold_AndLandOnlyWhatItOffers()
    {
        Values values = new(null);
        List<Field> fields = [Read<Field>("""{ "id": "vendor", "kind": "radio", "default": "amd" }"""),
            Read<Field>("""{ "id": "versions", "kind": "checkboxes", "options_source": "v", "depends_on": ["vendor"] }""")];
        values.Learn(fields);
        Preset nvidia = Read<Preset>("""{ "values": { "vendor": "nvidia", "versions": ["572", "566"] } }""");
        // The lambda gives every field an empty option list, so the preset's versions are carried
        // aside for the list that loads later.
        Dictionary<string, List<string>> carried = Presets.Carried(nvidia, values, fields, _ => []);
        Assert.Equal(["572", "566"], carried["versions"]);
        // Land keeps only the carried items that the loaded options offer: of 572 and 566, only
        // 566 is among 566 and 571.
        Presets.Land(values, fields[1], carried["versions"], [Read<Option>("""{ "value": "566" }"""), Read<Option>("""{ "value": "571" }""")]);
        Assert.Equal("566", values.Get("versions"));
    }

    [Fact]
    public void Columns_PutEachGroupIntoTheLowerStack()
    {
        Assert.Equal(4, Columns.Height(5, 2));
        Assert.Equal(0, Columns.Height(0, 2));
        // Each group goes to the lower stack, with ties going left: 3 goes left; 2 goes right (3
        // against 0); 2 goes right again (3 against 2, right then holds 4); 1 goes left (3 against
        // 4).
        Assert.Equal([false, true, true, false], Columns.Right([3, 2, 2, 1]));
    }

    [Fact]
    public void VersionCard_UsesNamedFilesOrElseTheVersionKey()
    {
        Option named = Read<Option>("""{ "value": "566.36", "installer_id": "566.36-setup", "portable_id": "566.36-zip" }""");
        Option bare = Read<Option>("""{ "value": "572.16" }""");
        // True when at least one option in the list names its own files.
        Assert.True(VersionCard.NamesFiles([bare, named]));
        Assert.False(VersionCard.NamesFiles([bare]));
        // A named option gives its installer and portable ids; a bare one gives its value and an
        // empty second id.
        Assert.Equal(("566.36-setup", "566.36-zip"), VersionCard.Files(named, true));
        Assert.Equal(("572.16", ""), VersionCard.Files(bare, false));
    }
}
