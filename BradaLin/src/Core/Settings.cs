using System.IO;
using System.Text.Json.Serialization;

namespace BradaLin.Core
{
    /// <summary>The window's own settings, kept as JSON in the config folder.</summary>
    public sealed class Settings
    {
        public static string FilePath => Path.Combine(Paths.Config, "window-settings.json");

        public string Lang { get; set; } = "";
        /// <summary>Only "ru" and "en" are known; anything else speaks Russian.</summary>
        [JsonIgnore] public string LanguageInUse => Lang is "ru" or "en" ? Lang : "ru";
        public string Look { get; set; } = "codedark";
        public double Width { get; set; }
        public double Height { get; set; }
        public bool CompactNavigation { get; set; }
        public string UiFont { get; set; } = "";
        public string LogFont { get; set; } = "";
        public double UiShift { get; set; }
        public double LogSize { get; set; } = 10.5;
        public string Target { get; set; } = "downloads";
        public string TargetFolder { get; set; } = "";
        public string SourceFolder { get; set; } = "";

        /// <summary>A missing or damaged file gives the defaults.</summary>
        public static Settings Load()
        {
            var loaded = JsonFile.Load<Settings>(FilePath);
            if (loaded == null) return new Settings();
            // JSON null for a text field would leave the window with a null string.
            loaded.Lang ??= "";
            loaded.Look ??= "codedark";
            loaded.UiFont ??= "";
            loaded.LogFont ??= "";
            loaded.Target ??= "downloads";
            loaded.TargetFolder ??= "";
            loaded.SourceFolder ??= "";
            return loaded;
        }

        public void Save() => JsonFile.Save(FilePath, this);
    }
}
