/*
 * Builds the badges for the window's top row (shown text, a warning flag, a tooltip) describing
 * the operating system, machine name, processor, video cards, memory, rights and drives, in
 * Russian or English by the flag. On Windows the facts come from Environment and the registry;
 * elsewhere they come from /proc, /etc and /sys through ReadText and ReadKey, which turn a missing
 * or unreadable file into empty text or null so that only that detail drops out. Most badge
 * methods return null when there is nothing to show. ElectedStart is not part of this:
 * ElevatedStart builds the relaunch that the warning on the rights badge offers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BradaLin.Core
{
    /// <summary>What this machine is, as badges for the window's top row; Russian or English by the flag.</summary>
    public static class SystemInfo
    {
        /// <summary>
        /// Binary gigabyte: 17179869184 bytes / Gb gives 16.
        /// </summary>
        private const double Gb = 1024d * 1024 * 1024;

        /// <summary>The root of the drive the system lives on: "C:\" on Windows, "/" elsewhere.</summary>
        public static string SystemDrive =>
            OperatingSystem.IsWindows() ? Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\" : "/";

        public static bool Elevated => Environment.IsPrivilegedProcess;

        /// <summary>
        /// The architecture enum name in lower case, so X64 reads "x64" and Arm64 reads "arm64".
        /// </summary>
        private static string Arch => RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

        public static Badge? Windows(bool russian)
        {
            Version version = Environment.OSVersion.Version;
            string text;
            string tip = RuntimeInformation.OSDescription;
            if (OperatingSystem.IsWindows())
            {
                // Windows 11 still calls itself 10.0; its builds start at 22000.
                text = $"Windows {(version.Build >= 22000 ? "11" : "10")} ({version.Build}) {Arch}";
            }
            else
            {
                // Off Windows, the name is "Linux" or the first word of the OS description,
                // followed by major.minor of Environment.OSVersion.
                text = $"{(OperatingSystem.IsLinux() ? "Linux" : RuntimeInformation.OSDescription.Split(' ')[0])} {version.Major}.{version.Minor} {Arch}";
                // The distribution's PRETTY_NAME, with its quotes already stripped by ReadKey,
                // goes on the tooltip's first line above the runtime's description.
                if (ReadKey("/etc/os-release", "PRETTY_NAME") is { Length: > 0 } pretty) tip = pretty + "\n" + tip;
            }
            return new Badge(text, false, (russian ? "Система: " : "System: ") + tip);
        }

        public static Badge? Machine(bool russian)
        {
            string name = Environment.MachineName;
            // An empty machine name gives no badge at all.
            if (name.Length == 0) return null;
            return new Badge(name, false, russian
                ? $"Имя компьютера: {name}\nПользователь: {Environment.UserName}"
                : $"Computer name: {name}\nUser: {Environment.UserName}");
        }

        public static Badge? Processor(bool russian)
        {
            // Windows tries the registry name of the first processor and then the
            // PROCESSOR_IDENTIFIER variable; Linux takes the first "model name" line in
            // /proc/cpuinfo, which describes only the first CPU listed.
            string model = OperatingSystem.IsWindows()
                ? Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", null) as string
                    ?? Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? ""
                : ReadKey("/proc/cpuinfo", "model name") ?? "";
            model = model.Trim();
            if (model.Length == 0) return null;
            int threads = Environment.ProcessorCount;
            // "Intel(R) Core(TM) i7-12700H CPU @ 2.30GHz" reads as "Intel Core i7-12700H".
            string shown = Regex.Replace(model, @"\((R|TM|tm|r)\)|\bCPU\b|\bProcessor\b|@.*$|\b\d+-Core\b", "");
            // Collapses the gaps left by the removals: "AMD Ryzen 9 5950X 16-Core Processor"
            // becomes "AMD Ryzen 9 5950X".
            shown = Regex.Replace(shown, @"\s+", " ").Trim();
            // The badge shows the shortened name, while the tooltip keeps the model exactly as it
            // was read.
            return new Badge($"{shown} · {threads}", false, russian
                ? $"Процессор: {model}\nЛогических ядер: {threads}"
                : $"Processor: {model}\nLogical cores: {threads}");
        }

        /// <summary>Windows names its cards in the registry; Linux gives the vendor of each DRM card. Empty where neither is there.</summary>
        public static IEnumerable<Badge> VideoCards(bool russian)
        {
            var names = new List<string>();
            if (OperatingSystem.IsWindows())
            {
                using RegistryKey? cards = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
                // A missing class key gives an empty loop. Subkeys without a non-empty DriverDesc
                // are skipped.
                foreach (string sub in cards?.GetSubKeyNames() ?? [])
                {
                    using RegistryKey? card = cards!.OpenSubKey(sub);
                    if (card?.GetValue("DriverDesc") is string name && name.Length > 0) names.Add(name);
                }
            }
            else if (Directory.Exists("/sys/class/drm"))
            {
                // Connector entries such as "card0-HDMI-A-1" contain a hyphen and are dropped, so
                // each card is read once. The remaining paths are sorted.
                foreach (string card in Directory.GetDirectories("/sys/class/drm", "card*").Where(dir => !Path.GetFileName(dir).Contains('-')).Order())
                {
                    string vendor = ReadText(Path.Combine(card, "device", "vendor"));
                    // A card without a readable vendor file is skipped.
                    if (vendor.Length == 0) continue;
                    string device = ReadText(Path.Combine(card, "device", "device"));
                    // A known vendor id becomes a name and any other id is shown as read. The
                    // device id, if there is one, follows after a space.
                    names.Add(vendor switch
                    {
                        "0x10de" => "NVIDIA",
                        "0x1002" => "AMD",
                        "0x8086" => "Intel",
                        "0x1af4" => "Virtio",
                        "0x15ad" => "VMware",
                        "0x1234" => "QEMU",
                        _ => vendor,
                    } + (device.Length > 0 ? " " + device : ""));
                }
            }
            // Identical names collapse into one badge.
            return names.Distinct().Select(name => new Badge(name, false, (russian ? "Видеокарта: " : "Video card: ") + name)).ToList();
        }

        public static Badge? Memory(bool russian)
        {
            double total = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            // Linux says what is free as well; in a container the limit above may be lower than the machine.
            string? meminfo = OperatingSystem.IsLinux() ? ReadKey("/proc/meminfo", "MemTotal") : null;
            // MemTotal reads like "16318436 kB". Its first word is taken as kilobytes and replaces
            // the runtime's figure.
            if (meminfo != null && double.TryParse(meminfo.Split(' ')[0], NumberStyles.Any, CultureInfo.InvariantCulture, out double kb))
                total = kb * 1024;
            if (total <= 0) return null;
            // The badge rounds to whole gigabytes while the tooltip keeps one decimal. 16318436 kB
            // gives 16710078464 bytes, shown as "16" on the badge and "15.6 GB" in the tooltip.
            string size = Math.Round(total / Gb).ToString(CultureInfo.InvariantCulture);
            string tip = (russian ? "Оперативная память: " : "Memory: ") + Gigabytes(total, russian);
            if (OperatingSystem.IsLinux() && ReadKey("/proc/meminfo", "MemAvailable") is { } free
                && double.TryParse(free.Split(' ')[0], NumberStyles.Any, CultureInfo.InvariantCulture, out double freeKb))
                tip += (russian ? "\nСвободно: " : "\nAvailable: ") + Gigabytes(freeKb * 1024, russian);
            return new Badge(russian ? $"ОЗУ {size} ГБ" : $"RAM {size} GB", false, tip);
        }

        /// <summary>Without raised rights the badge warns: some operations need them.</summary>
        public static Badge? Rights(bool russian)
        {
            if (Elevated)
                return new Badge(russian ? "Администратор" : "Administrator", false, russian
                    ? "Окно запущено с правами администратора."
                    : "The window runs with administrator rights.");
            // The true flag marks this badge as a warning. ElevatedStart builds the restart its
            // tooltip offers.
            return new Badge(russian ? "Обычные права" : "Standard rights", true, russian
                ? "Окно запущено без прав администратора: некоторым операциям они нужны.\nНажмите, чтобы перезапустить окно с правами."
                : "The window runs without administrator rights: some operations need them.\nClick to restart the window with raised rights.");
        }

        /// <summary>A drive with under 10 GB or under a tenth free warns.</summary>
        public static Badge? Drive(string root, bool russian, bool target)
        {
            try
            {
                var drive = new DriveInfo(root);
                // A drive that is not ready or reports no size gives no badge.
                if (!drive.IsReady || drive.TotalSize <= 0) return null;
                double free = drive.AvailableFreeSpace, total = drive.TotalSize;
                // On Windows "C:\" is shown as "C:".
                string name = OperatingSystem.IsWindows() ? drive.Name.TrimEnd('\\') : drive.Name;
                string f = Math.Round(free / Gb).ToString(CultureInfo.InvariantCulture);
                string t = Math.Round(total / Gb).ToString(CultureInfo.InvariantCulture);
                // Either limit is enough to warn. A 500 GB drive with 40 GB free is low, because
                // 40 < 50, even though it has more than 10 GB free.
                bool low = free < 10 * Gb || free < total / 10;
                string what = target
                    ? (russian ? "Диск папки загрузок" : "Downloads drive")
                    : (russian ? "Системный диск" : "System drive");
                string tip = $"{what} {drive.Name}\n"
                    + (russian ? "Свободно: " : "Free: ") + Gigabytes(free, russian) + "\n"
                    + (russian ? "Всего: " : "Total: ") + Gigabytes(total, russian)
                    + (drive.DriveFormat.Length > 0 ? "\n" + drive.DriveFormat : "");
                if (low) tip += russian ? "\nМеста мало." : "\nLow on space.";
                return new Badge(russian ? $"{name} {f} из {t} ГБ свободно" : $"{name} {f} of {t} GB free", low, tip);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return null;
            }
        }

        /// <summary>The start of this same program asking for raised rights; null when it has them already.</summary>
        public static ProcessStartInfo? ElevatedStart()
        {
            if (Elevated || Environment.ProcessPath is not { Length: > 0 } path) return null;
            // The "runas" verb only takes effect through the shell, so UseShellExecute must stay
            // true.
            var start = new ProcessStartInfo(path) { Verb = "runas", UseShellExecute = true };
            // Started through the dotnet host, the program is its dll.
            if (Path.GetFileNameWithoutExtension(path).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
                start.Arguments = "\"" + typeof(SystemInfo).Assembly.Location + "\"";
            return start;
        }

        /// <summary>
        /// "0.#" keeps at most one decimal: 1.5 Gb prints "1.5 GB" and exactly 2 Gb prints "2 GB".
        /// </summary>
        private static string Gigabytes(double bytes, bool russian) =>
            (bytes / Gb).ToString("0.#", CultureInfo.InvariantCulture) + (russian ? " ГБ" : " GB");

        private static string ReadText(string file)
        {
            // Trim removes the trailing newline that /sys and /proc files end with. A missing or
            // unreadable file gives "".
            try { return File.ReadAllText(file).Trim(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; }
        }

        /// <summary>The value of the first "key: value" or key=value line of a /proc or /etc file.</summary>
        private static string? ReadKey(string file, string key)
        {
            foreach (string line in ReadText(file).Split('\n'))
            {
                // Splits at the first ':' or '='. A line with no separator, or one that starts
                // with it, gives cut ≤ 0 and is skipped. The key is trimmed, so "model name\t:"
                // matches "model name".
                int cut = line.IndexOfAny([':', '=']);
                // The first matching line wins, and surrounding double quotes are stripped from
                // its value.
                if (cut > 0 && line[..cut].Trim() == key) return line[(cut + 1)..].Trim().Trim('"');
            }
            return null;
        }
    }
}
