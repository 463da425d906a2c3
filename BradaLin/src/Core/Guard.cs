using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace BradaLin.Core
{
    /// <summary>Catches the window's unhandled errors: each goes to the error log and is told to the window.</summary>
    public static class Guard
    {
        private static Action<string>? _told;
        private static bool _hooked;
        // Errors already written from the dispatcher; its operation's task brings each back as unobserved.
        private static readonly ConditionalWeakTable<Exception, string> Written = new();

        public static string LogFile => Path.Combine(Paths.ProgramLogs, "window-errors.log");

        /// <summary>Setting it starts catching: errors on the UI thread are marked handled and told here.</summary>
        public static Action<string>? Told
        {
            get => _told;
            set
            {
                _told = value;
                if (value == null || _hooked) return;
                _hooked = true;
                Dispatcher.UIThread.UnhandledException += (_, e) =>
                {
                    e.Handled = true;
                    Written.AddOrUpdate(e.Exception, "window");
                    Write("window", e.Exception);
                    _told?.Invoke(e.Exception.Message);
                };
                TaskScheduler.UnobservedTaskException += (_, e) =>
                {
                    if (!e.Exception.InnerExceptions.All(one => Written.TryGetValue(one, out string? _))) Write("task", e.Exception);
                    e.SetObserved();
                };
                AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                {
                    if (e.ExceptionObject is Exception error) Write("process", error);
                };
            }
        }

        public static void StartFailed(Exception error) => Write("start", error);

        private static void Write(string where, Exception error)
        {
            try
            {
                Directory.CreateDirectory(Paths.ProgramLogs);
                File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{where}] {error}{Environment.NewLine}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
