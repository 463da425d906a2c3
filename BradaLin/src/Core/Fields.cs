/*
 * Holds one operation entry as read from JSON, with paired English and Russian strings that the
 * ignored properties resolve through Words.Pick for the interface language. Free-form settings
 * stay as raw JsonElement values in Parameters, and each computed property reads one key and
 * checks its JSON kind itself. Asks gathers the prompt settings into an Asked record. Page is
 * skipped by the serializer, so it must be assigned after loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BradaLin.Core
{
    public sealed class Node
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string TitleRu { get; set; } = "";
        /// <summary>
        /// Falls back to Title when the interface is not Russian or TitleRu is empty. About, Tip
        /// and BlockName pick their text the same way.
        /// </summary>
        [JsonIgnore] public string Name => Words.Pick(TitleRu, Title);
        public string Description { get; set; } = "";
        public string DescriptionRu { get; set; } = "";
        [JsonIgnore] public string About => Words.Pick(DescriptionRu, Description);
        public string Tooltip { get; set; } = "";
        public string TooltipRu { get; set; } = "";
        [JsonIgnore] public string Tip => Words.Pick(TooltipRu, Tooltip);
        public string Kind { get; set; } = "";
        public string Icon { get; set; } = "";
        public string Tone { get; set; } = "";
        public string Block { get; set; } = "";
        public string BlockRu { get; set; } = "";
        [JsonIgnore] public string BlockName => Words.Pick(BlockRu, Block);
        /// <summary>
        /// An exact, case-sensitive match, so "Dangerous" does not count.
        /// </summary>
        [JsonIgnore] public bool Dangerous => Kind == "dangerous";

        public bool Runs { get; set; }
        public List<string> Groups { get; set; } = new();

        /// <summary>The id of the host node this one is shown beside; empty for a card of its own.</summary>
        public string Beside { get; set; } = "";
        public bool Direct { get; set; }
        public string Prompt { get; set; } = "";
        /// <summary>
        /// A key whose value has the wrong JSON kind counts as absent in every property below.
        /// </summary>
        public Dictionary<string, JsonElement> Parameters { get; set; } = new();
        /// <summary>
        /// Builds a new dictionary on each read. It is null when the key is missing or is not an
        /// object, and FieldKinds.Matches returns false for null.
        /// </summary>
        [JsonIgnore] public Dictionary<string, JsonElement>? VisibleWhen =>
            Parameters.TryGetValue("visible_when", out var s) && s.ValueKind == JsonValueKind.Object
                ? s.EnumerateObject().ToDictionary(i => i.Name, i => i.Value) : null;
        /// <summary>
        /// Only the presence of a string is tested; the gate's text is not read here.
        /// </summary>
        [JsonIgnore] public bool Gated => Parameters.TryGetValue("gate", out var g) && g.ValueKind == JsonValueKind.String;
        /// <summary>
        /// Defaults to true: only a JSON false turns checking off, so 0 or the string "false" leave
        /// it on.
        /// </summary>
        [JsonIgnore] public bool ValidatesFields => !Parameters.TryGetValue("validate_fields", out var v) || v.ValueKind != JsonValueKind.False;
        /// <summary>Narration for a guardrail dialog, from the node's prompt parameter.</summary>
        [JsonIgnore] public Asked Asks
        {
            get
            {
                // With no prompt object, the dialog uses the node's Prompt field, is not secret,
                // takes the node Name as title, and has empty label, hint and button text.
                if (!Parameters.TryGetValue("prompt", out var p) || p.ValueKind != JsonValueKind.Object)
                    return new Asked(Prompt, false, Name, "", "", "");
                string Text(string key) => p.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
                // For "title" this tries "title_ru" first, then "title"; a missing or non-string
                // value reads as empty.
                string Both(string key) => Words.Pick(Text(key + "_ru"), Text(key));
                var secret = p.TryGetProperty("secret", out var s) && s.ValueKind == JsonValueKind.True;
                // An empty title in both languages falls back to the node Name.
                return new Asked(Prompt, secret,
                    Both("title") is { Length: > 0 } heading ? heading : Name,
                    Both("label"), Both("hint"), Both("ok"));
            }
        }
        [JsonIgnore] public bool Primary => Parameters.TryGetValue("primary", out var p) && p.ValueKind == JsonValueKind.True;
        public string Form { get; set; } = "";
        public List<string> Dropped { get; set; } = new();
        public List<Field> Fields { get; set; } = new();
        /// <summary>
        /// null! means nothing may read Page before the loader sets it.
        /// </summary>
        [JsonIgnore] public Page Page { get; set; } = null!;
    }

    /// <summary>What the interface asks when a guarded node arrives, lifted off the
    /// node's <c>prompt</c> parameter.</summary>
    public sealed record Asked(string Field, bool Secret, string Title, string Label, string Hint, string Ok);
}
