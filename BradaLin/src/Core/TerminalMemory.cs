/*
 * Reads terminal.json from the config folder, falling back to a fresh instance when JsonFile.Load
 * gives null. Used, Pin and Remove only change History and Pinned in memory, so the caller must
 * call Save to keep them. Recall puts pinned commands first and keeps history order within each
 * group.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BradaLin.Core
{
    /// <summary>The terminal's command history, pinned commands, shell and unsent text, kept between starts.</summary>
    public sealed class TerminalMemory
    {
        private static string FilePath => Path.Combine(Paths.Config, "terminal.json");

        public string Last { get; set; } = "";
        public string Shell { get; set; } = "pwsh";
        /// <summary>Newest first.</summary>
        public List<string> History { get; set; } = new();
        public HashSet<string> Pinned { get; set; } = new();

        public static TerminalMemory Load()
        {
            var loaded = JsonFile.Load<TerminalMemory>(FilePath);
            if (loaded == null) return new TerminalMemory();
            // A JSON null would override the initializers, so each field gets its default back.
            loaded.Last ??= "";
            loaded.Shell ??= "pwsh";
            loaded.History ??= new();
            loaded.Pinned ??= new();
            return loaded;
        }

        public void Save() => JsonFile.Save(FilePath, this);

        /// <summary>A used command moves to the top.</summary>
        public void Used(string command)
        {
            // Removing before inserting keeps a repeated command from appearing twice.
            History.Remove(command);
            History.Insert(0, command);
        }

        /// <summary>Pinned commands first, then the rest; each group newest first.</summary>
        public List<string> Recall() =>
            History.Where(Pinned.Contains).Concat(History.Where(one => !Pinned.Contains(one))).ToList();

        public void Pin(string command, bool on)
        {
            // A command missing from History cannot be pinned; asking to pin it clears any pin
            // instead.
            if (on && History.Contains(command)) Pinned.Add(command);
            else Pinned.Remove(command);
        }

        public void Remove(string command)
        {
            History.Remove(command);
            // The pin goes too, so the saved file keeps no pin for a removed command.
            Pinned.Remove(command);
        }
    }
}
