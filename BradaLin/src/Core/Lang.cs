using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Platform;

namespace BradaLin.Core
{
    /// <summary>
    /// The window speaks Russian in its source; with "en" its own fixed words come from the
    /// ru→en table in Assets/lang/en.json. Texts the table does not know pass unchanged.
    /// </summary>
    public static class Lang
    {
        private static Dictionary<string, string>? _toEn;
        private static Dictionary<string, string>? _toRu;

        public static string Code { get; private set; } = "ru";

        public static void Set(string code) => Code = code;

        public static string T(string text) => Code == "ru" ? text : Turn(text, true);

        /// <summary>The format is translated first, then filled in with the invariant culture.</summary>
        public static string F(string format, params object?[] args) =>
            string.Format(CultureInfo.InvariantCulture, T(format), args);

        /// <summary>
        /// Re-words a built tree into the current language: English texts go back to Russian and
        /// Russian ones to English. Lines with inlines (the terminal's) are left alone.
        /// </summary>
        public static void Walk(Control root)
        {
            bool toEn = Code != "ru";
            string Word(string text) => Turn(text, toEn);
            foreach (var node in root.GetSelfAndLogicalDescendants().OfType<Control>())
            {
                switch (node)
                {
                    case TextBlock block when block.Inlines is not { Count: > 0 }:
                        if (block.Text is { Length: > 0 } text) block.Text = Word(text);
                        break;
                    case TextBox box:
                        if (box.PlaceholderText is { Length: > 0 } hint) box.PlaceholderText = Word(hint);
                        break;
                    case ContentControl content when content.Content is string inside:
                        content.Content = Word(inside);
                        break;
                }
                if (ToolTip.GetTip(node) is string tip) ToolTip.SetTip(node, Word(tip));
            }
        }

        /// <summary>
        /// Whole text first, then its upper-cased form (texts built through Upper), then line by
        /// line for a tip whose whole is unknown.
        /// </summary>
        private static string Turn(string text, bool toEn)
        {
            if (!Load()) return text;
            var table = toEn ? _toEn! : _toRu!;
            if (table.TryGetValue(text, out var found)) return found;
            if (text.Contains('\n'))
                return string.Join("\n", text.Split('\n').Select(line => table.GetValueOrDefault(line, line)));
            return text;
        }

        /// <summary>Read once the Avalonia assets are there; a failed read is tried again on the next call.</summary>
        private static bool Load()
        {
            if (_toEn != null) return true;
            Dictionary<string, string>? pairs;
            try
            {
                using var stream = AssetLoader.Open(new Uri("avares://BradaLin/Assets/lang/en.json"));
                pairs = JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
            }
            catch (Exception)
            {
                return false;
            }
            if (pairs == null) return false;
            var toEn = new Dictionary<string, string>(StringComparer.Ordinal);
            var toRu = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (ru, en) in pairs)
            {
                toEn.TryAdd(ru, en);
                toRu.TryAdd(en, ru);
            }
            // Upper-cased forms come second, so a text the table holds as it is keeps its own entry.
            foreach (var (ru, en) in pairs)
            {
                toEn.TryAdd(ru.ToUpper(CultureInfo.CurrentCulture), en.ToUpper(CultureInfo.CurrentCulture));
                toRu.TryAdd(en.ToUpper(CultureInfo.CurrentCulture), ru.ToUpper(CultureInfo.CurrentCulture));
            }
            _toRu = toRu;
            _toEn = toEn;
            return true;
        }
    }
}
