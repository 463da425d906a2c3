using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BradaLin.Core
{
    /// <summary>How one page may be filled in: a choice the user picks, carrying option values that replace fixed ones.</summary>
    public sealed class Choice
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string TitleRu { get; set; } = "";
        /// <summary>
        /// Falls back to the English title when the interface is not Russian or no Russian title is
        /// given.
        /// </summary>
        [JsonIgnore] public string Name => Words.Pick(TitleRu, Title);
        public string Icon { get; set; } = "";
        public string About { get; set; } = "";
        public string AboutRu { get; set; } = "";
        [JsonIgnore] public string Tip => Words.Pick(AboutRu, About);
        /// <summary>Option *values* that replace fixed ones, keyed by the option's id.</summary>
        public Dictionary<string, JsonElement> Values { get; set; } = new();
    }

    /// <summary>One operation page from a page pack.</summary>
    public sealed class Page
    {
        /// <summary>
        /// Choose matches choices by this id with an exact, case-sensitive comparison.
        /// </summary>
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string TitleRu { get; set; } = "";
        [JsonIgnore] public string Name => Words.Pick(TitleRu, Title);
        public string Icon { get; set; } = "";
        public string About { get; set; } = "";
        public string AboutRu { get; set; } = "";
        [JsonIgnore] public string Line => Words.Pick(AboutRu, About);

        /// <summary>Option values fixed on this page, keyed by the option's id.</summary>
        public Dictionary<string, JsonElement> Fixed { get; set; } = new();

        /// <summary>A page may offer more than one fixed setup; the user picks one rather than
        /// filling the same form per source. Empty when the page has one setup.</summary>
        public List<Choice> Choices { get; set; } = new();

        /// <summary>The picked choice, by id. Empty when there are no choices.</summary>
        public string Chosen { get; set; } = "";

        /// <summary>Switch to a choice, swapping the value of every option it carries.</summary>
        public bool Choose(string id)
        {
            // An unknown id changes nothing and returns false, so Fixed and Chosen keep the
            // previous setup.
            var chosen = Choices.FirstOrDefault(choice => choice.Id == id);
            if (chosen is null)
                return false;
            // Every key any choice carries is cleared first, so a value left by the previous
            // choice cannot survive when the new one does not set that key.
            foreach (var choice in Choices)
                foreach (var key in choice.Values.Keys)
                    Fixed.Remove(key);
            // Keys the new choice sets are written last, replacing whatever the page fixed for
            // them.
            foreach (var (key, value) in chosen.Values)
                Fixed[key] = value;
            // Chosen is only set after the swap, so it always names the choice whose values sit in
            // Fixed.
            Chosen = id;
            return true;
        }

        public bool Source { get; set; }
        public bool Filter { get; set; }
        /// <summary>
        /// Not serialised; the loader is expected to set it, and it stays null until then.
        /// </summary>
        [JsonIgnore] public Section Section { get; set; } = null!;
        /// <summary>
        /// Order is kept: Cards lists hosts in this order, and each host's extras in this order
        /// too.
        /// </summary>
        public List<Node> Operations { get; set; } = new();

        /// <summary>A node placed beside another is shown under that host's card.</summary>
        public List<(Node Host, List<Node> Extras)> Cards() =>
            Operations.Where(node => node.Beside.Length == 0)
                .Select(host => (host, Operations.Where(guest => guest.Beside == host.Id).ToList()))
                .ToList();
    }

    /// <summary>
    /// One input on a node's form, as read from the page pack.
    /// </summary>
    public sealed class Field
    {
        public string Id { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Group { get; set; } = "";
        public string Label { get; set; } = "";
        public string LabelRu { get; set; } = "";
        [JsonIgnore] public string Name => Words.Pick(LabelRu, Label);
        public string Hint { get; set; } = "";
        public string HintRu { get; set; } = "";
        [JsonIgnore] public string Note => Words.Pick(HintRu, Hint);
        public string Tooltip { get; set; } = "";
        public string TooltipRu { get; set; } = "";
        /// <summary>
        /// Joins the hint and tooltip with a blank line when both exist; otherwise shows whichever
        /// one is present.
        /// </summary>
        [JsonIgnore] public string Tip =>
            Note.Length > 0 && Words.Pick(TooltipRu, Tooltip).Length > 0
                ? Note + "\n\n" + Words.Pick(TooltipRu, Tooltip)
                : (Note.Length > 0 ? Note : Words.Pick(TooltipRu, Tooltip));
        public string Placeholder { get; set; } = "";
        public List<Option> Options { get; set; } = new();
        public string OptionsSource { get; set; } = "";
        /// <summary>
        /// A field whose options come from a source is treated as dynamic even when it also lists
        /// fixed Options.
        /// </summary>
        [JsonIgnore] public bool Dynamic => OptionsSource.Length > 0;
        public List<string> DependsOn { get; set; } = new();
        public string CardActions { get; set; } = "";
        public string View { get; set; } = "";
        public string Pins { get; set; } = "";
        public List<Preset> Presets { get; set; } = new();
        public System.Text.Json.JsonElement Default { get; set; }
        public System.Text.Json.JsonElement DefaultRu { get; set; }
        public System.Text.Json.JsonElement DefaultEn { get; set; }
        /// <summary>
        /// The default for the current language wins unless it is missing or JSON null; only then
        /// is the shared Default used.
        /// </summary>
        [JsonIgnore] public System.Text.Json.JsonElement DefaultInUse =>
            (Lang.Code == "ru" ? DefaultRu : DefaultEn) is var d && d.ValueKind != System.Text.Json.JsonValueKind.Undefined && d.ValueKind != System.Text.Json.JsonValueKind.Null ? d : Default;
        public double? Min { get; set; }
        public double? Max { get; set; }
        public double? Step { get; set; }
        public int MinSelected { get; set; }
        public int Rows { get; set; }
        public bool Hidden { get; set; }
        /// <summary>
        /// Read through FieldKinds.Matches, where a null or empty map never matches.
        /// </summary>
        public Dictionary<string, JsonElement>? VisibleWhen { get; set; }
        public Dictionary<string, JsonElement>? HiddenWhen { get; set; }
        public bool Filter { get; set; }
        public string Target { get; set; } = "";
        public double CacheSeconds { get; set; }
    }

    /// <summary>One choice in a scalar selector.</summary>
    public sealed class Option
    {
        public JsonElement Value { get; set; }
        /// <summary>
        /// Options are compared through this text, so the number 1 and the string "1" give the same
        /// key.
        /// </summary>
        [JsonIgnore] public string Key => FieldKinds.Text(Value);
        public string Label { get; set; } = "";
        public string LabelRu { get; set; } = "";
        [JsonIgnore] public string Name => Words.Pick(LabelRu, Label);
        public string Tooltip { get; set; } = "";
        public string TooltipRu { get; set; } = "";
        [JsonIgnore] public string Tip => Words.Pick(TooltipRu, Tooltip);
        public string Tone { get; set; } = "";
        public bool Header { get; set; }
        public bool Note { get; set; }

        public bool Default { get; set; }

        public bool Beta { get; set; }
        public List<string> Apps { get; set; } = new();
        public string InstallerId { get; set; } = "";
        public string PortableId { get; set; } = "";

        public string Running { get; set; } = "";
        public string Newest { get; set; } = "";

        public bool Latest { get; set; }

        public bool Installer { get; set; }

        public bool Archive { get; set; }

        public bool Page { get; set; }

        public bool Behind { get; set; }

        public bool Pinned { get; set; }
    }

    /// <summary>
    /// A ready-made setting offered beside a field.
    /// </summary>
    public sealed class Preset
    {
        public string Id { get; set; } = "";
        /// <summary>A filter setting no knob reaches, folded in whenever this preset applies.</summary>
        public Dictionary<string, string> Pick { get; set; } = new();
        public Dictionary<string, JsonElement> Toggle { get; set; } = new();
        public Dictionary<string, JsonElement> Values { get; set; } = new();
        /// <summary>The conditions under which this preset appears at all.</summary>
        public Dictionary<string, JsonElement>? VisibleWhen { get; set; }
        public string Label { get; set; } = "";
        public string LabelRu { get; set; } = "";
        [JsonIgnore] public string Name => Words.Pick(LabelRu, Label);
        public string Tooltip { get; set; } = "";
        public string TooltipRu { get; set; } = "";
        public string Hint { get; set; } = "";
        public string HintRu { get; set; } = "";
        /// <summary>The hover text, preferring the tooltip over the hint.</summary>
        [JsonIgnore] public string Tip => Words.Pick(TooltipRu, Tooltip) is { Length: > 0 } own ? own : Words.Pick(HintRu, Hint);
    }
}
