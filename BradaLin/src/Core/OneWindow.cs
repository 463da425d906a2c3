using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace BradaLin.Core
{
    /// <summary>Keeps one window from one install running, rather than one program name
    /// machine-wide. Two different installs are allowed; a second copy of the same
    /// one brings the existing window forward and exits.</summary>
    public static class OneWindow
    {
        private static Mutex? _held;
        private static string _program = "";

        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr window, int command);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);

        /// <summary>The claim is per install, so two installs may each open their own.</summary>
        private static string Name(string program)
        {
            // The path is normalised so that case or a trailing slash still gives the same name
            // for the same install.
            var root = Paths.Root.TrimEnd('\\', '/').ToLowerInvariant();
            // Hashing turns any path into a fixed-length name with no backslashes; 24 hex
            // characters keep 96 bits of the hash.
            var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root)))[..24];
            // Local\ scopes the mutex to the current session, so another signed-in user's copy is
            // not blocked.
            return @"Local\" + program + "-" + key;
        }

        public static bool Claim(string program)
        {
            _program = program;
            var name = Name(program);
            try
            {
                // Tries to create and own the mutex in one step; own is false when another copy
                // already holds it.
                _held = new Mutex(true, name, out var own);
                if (own) return true;
                // The handle that does not own the mutex is closed, so this process keeps no claim
                // on it.
                _held.Dispose();
                _held = null;
            }
            // A claim held by an elevated run cannot be opened, but another copy still holds it.
            catch (UnauthorizedAccessException) { }
            catch { return true; }
            BringForward();
            return false;
        }

        public static void Release()
        {
            // Releasing throws if this thread does not own the mutex; the error is ignored so
            // shutdown carries on.
            try { _held?.ReleaseMutex(); } catch { }
            try { _held?.Dispose(); } catch { }
            _held = null;
        }

        /// <summary>Takes the claim again after a release, when nothing holds it.</summary>
        public static void Retake()
        {
            if (_program.Length == 0 || _held is not null) return;
            // The ownership result is discarded, so a copy that started meanwhile may keep the
            // claim.
            try { _held = new Mutex(true, Name(_program), out _); } catch { }
        }

        /// <summary>By matching the running file, since a window may be open from another directory.</summary>
        private static void BringForward()
        {
            try
            {
                using var me = Process.GetCurrentProcess();
                var path = me.MainModule?.FileName ?? "";
                // Only processes with the same name are looked at, and this one is skipped.
                foreach (var process in Process.GetProcessesByName(me.ProcessName).Where(process => process.Id != me.Id))
                {
                    string other;
                    // Reading another process's module can fail, for example on an elevated copy,
                    // so that process is skipped.
                    try { other = process.MainModule?.FileName ?? ""; }
                    catch { continue; }
                    if (!string.Equals(other, path, StringComparison.OrdinalIgnoreCase)) continue;
                    // A copy without a main window yet cannot be brought forward, so the search
                    // moves on.
                    if (process.MainWindowHandle == IntPtr.Zero) continue;
                    // A minimised window is restored first, since switching focus alone leaves it behind.
                    if (IsIconic(process.MainWindowHandle)) ShowWindow(process.MainWindowHandle, 9);
                    SetForegroundWindow(process.MainWindowHandle);
                    return;
                }
            }
            catch { }
        }
    }
}
