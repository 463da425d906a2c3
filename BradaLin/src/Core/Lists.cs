using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BradaLin.Core
{
    /// <summary>Picks the Russian text when the interface speaks Russian and one is given.</summary>
    public static class Words
    {
        /// <summary>
        /// An empty Russian text counts as missing, so the English one is used even in Russian.
        /// </summary>
        public static string Pick(string ru, string en) =>
            Lang.Code == "ru" && ru.Length > 0 ? ru : en;
    }

    /// <summary>How a field's text is read back into structured values, for comparing a field's
    /// value against another field that may hold a list.</summary>
    public static class FieldKinds
    {
        public static readonly string[] Known =
        {
            "checkbox", "checkboxes", "radio", "tabs", "select", "number",
            "text", "textarea", "markdown_editor", "profile_buttons", "toggle_buttons",
        };

        /// <summary>Text of a scalar. Only a bool or number needs converting.</summary>
        public static string Text(JsonElement value) => value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? "",
            JsonValueKind.Number => value.GetDouble().ToString("0.############", CultureInfo.InvariantCulture),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Undefined or JsonValueKind.Null => "",
            _ => value.GetRawText(),
        };

        /// <summary>
        /// Every key must hold, so the conditions are ANDed, while each array inside them is an OR.
        /// </summary>
        public static bool Matches(Dictionary<string, JsonElement>? condition, Func<string, string> valueOf)
        {
            // A null or empty condition never matches, so a missing VisibleWhen/HiddenWhen does
            // not count as satisfied.
            if (condition is null || condition.Count == 0) return false;
            foreach (var (key, wants) in condition)
            {
                var current = valueOf(key);
                // An array of wanted values makes it a membership test.
                bool holds;
                if (wants.ValueKind == JsonValueKind.Array)
                    holds = wants.EnumerateArray().Any(item => Text(item) == current);
                else
                    holds = Text(wants) == current;
                if (!holds) return false;
            }
            return true;
        }
    }
}
