/*
 * Locates the install root once, by walking up from the binary's folder, and derives config, logs,
 * runtime and interpreter paths from it. Released decides whether runtime and log folders sit
 * under the root or beside the binary. Each window gets a runtime folder keyed by its process id.
 * Reading Session creates that folder, DropSession removes it, and DropDeadSessions clears folders
 * left by processes that are gone. Most lookups swallow errors and fall back to a default path or
 * null.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace BradaLin.Core
{
    public static class Paths
    {
        /// <summary>
        /// The first folder holding system_core\cli.py wins. With base C:\X\App\ and the marker in
        /// C:\X, the result is C:\X. With no match, the parent of the base folder is used, or the
        /// base itself at a drive root.
        /// </summary>
        private static string FindRoot()
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            for (var d = folder; d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "system_core", "cli.py")))
                    return d.FullName;
            return folder.Parent?.FullName ?? folder.FullName;
        }

        /// <summary>
        /// Computed once, when the type is first used.
        /// </summary>
        public static string Root { get; } = FindRoot();

        /// <summary>True when the binary runs from the install's App folder.</summary>
        public static bool Released { get; } =
            string.Equals(Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\', '/'),
                          Path.Combine(Root, "App"), StringComparison.OrdinalIgnoreCase);

        public static string Config => Path.Combine(Root, "config");

        /// <summary>The command a shell opens for a worker without binaries.</summary>
        public static string DoorName => "get_cli.cmd";
        public static string Door => Path.Combine(Root, DoorName);
        public static string DoorScript => Path.Combine(Root, "system_core", "cli.py");

        /// <summary>The worker's interpreter in the install's runtime folder, or empty when there is none.</summary>
        public static string Python
        {
            get
            {
                // The flat layout is checked before the nested one, and the first file found wins.
                foreach (var candidate in new[] { @"runtime\python.exe", @"runtime\python\python.exe" })
                {
                    var path = Path.Combine(Root, candidate);
                    if (File.Exists(path)) return path;
                }
                return "";
            }
        }

        /// <summary>
        /// When not Released, runtime state is kept under the binary's own folder, apart from the
        /// install.
        /// </summary>
        public static string Runtime => Released
            ? Path.Combine(Root, "._runtime")
            : Path.Combine(AppContext.BaseDirectory, "._runtime");

        public static string Logs => Released
            ? Path.Combine(Root, "logs")
            : Path.Combine(AppContext.BaseDirectory, "logs");

        /// <summary>A folder of this window's own, keyed by this process.</summary>
        public static string Session
        {
            get
            {
                // Every read creates the folder if it is missing, so callers may write into it at
                // once.
                var dir = Path.Combine(Runtime, "window-" + Environment.ProcessId);
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static void DropSession()
        {
            // Deletes recursively. A failure, such as a folder that is already gone, is ignored.
            try { Directory.Delete(Path.Combine(Runtime, "window-" + Environment.ProcessId), true); }
            catch { }
        }

        /// <summary>Dropped once on startup, for folders a crash or kill left behind. A folder is
        /// kept only while its process is alive <em>as this program</em>, which a recycled pid on
        /// an unrelated task is not.</summary>
        public static void DropDeadSessions()
        {
            try
            {
                if (!Directory.Exists(Runtime)) return;
                using var me = Process.GetCurrentProcess();
                foreach (var dir in Directory.GetDirectories(Runtime, "window-*"))
                {
                    // Skips names whose suffix is not an integer, such as "window-x", and this
                    // window's own folder.
                    if (!int.TryParse(Path.GetFileName(dir).AsSpan("window-".Length), out var pid) || pid == Environment.ProcessId)
                        continue;
                    bool alive;
                    try
                    {
                        // GetProcessById throws ArgumentException when no process has that id,
                        // which counts as dead. Any other failure counts as alive, so the folder
                        // is kept.
                        using var process = Process.GetProcessById(pid);
                        alive = string.Equals(process.ProcessName, me.ProcessName, StringComparison.OrdinalIgnoreCase);
                    }
                    catch (ArgumentException) { alive = false; }
                    catch { alive = true; }
                    // A folder that fails to delete stays for a later call.
                    if (!alive) try { Directory.Delete(dir, true); } catch { }
                }
            }
            catch { }
        }

        /// <summary>Where the launcher's own log goes.</summary>
        public static string ProgramLogs => Path.Combine(Root, "logs");

        /// <summary>The machine's Downloads folder, for picking up an installer a page fetched.</summary>
        public static string SystemDownloads
        {
            get
            {
                try
                {
                    // A result of 0 means success. The returned string is copied before the
                    // finally block frees the native buffer. A failure, an exception or an empty
                    // result falls through to the user profile's Downloads.
                    if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out var pointer) == 0)
                        try
                        {
                            var located = Marshal.PtrToStringUni(pointer);
                            if (!string.IsNullOrEmpty(located))
                                return located;
                        }
                        finally { Marshal.FreeCoTaskMem(pointer); }
                }
                catch { }
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            }
        }

        /// <summary>
        /// ExactSpelling makes the runtime look up this exact entry name, with no A or W suffix.
        /// </summary>
        [DllImport("shell32.dll", ExactSpelling = true)]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out IntPtr path);

        public static string Short(string path)
        {
            try
            {
                var full = Path.GetFullPath(path);
                var root = Root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                // Root C:\X and path C:\X\logs\a.txt give logs\a.txt. Because of the added
                // separator, the root itself and paths outside it come back in full. An invalid
                // path comes back unchanged from the catch.
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full[root.Length..] : full;
            }
            catch { return path; }
        }

        public static string? Version
        {
            get
            {
                try
                {
                    // Takes the first "version": "..." pair with a regex rather than parsing the
                    // JSON.
                    var match = Regex.Match(File.ReadAllText(Path.Combine(Config, "version.json")), "\"version\"\\s*:\\s*\"([^\"]+)\"");
                    var version = match.Success ? match.Groups[1].Value : "";
                    // Accepts x.y.z with an optional - or + suffix, such as 1.2.3-beta.1. Anything
                    // else, a missing file or a read error gives null.
                    return Regex.IsMatch(version, @"^\d+\.\d+\.\d+(?:[-+][0-9A-Za-z.-]+)?$") ? version : null;
                }
                catch { return null; }
            }
        }
    }
}
