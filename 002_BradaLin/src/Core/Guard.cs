using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace BradaLin.Core
{
    /// <summary>Catches the window's unhandled errors: each goes to the error log and is told to the window.</summary>
    public static class Guard
    {
        private static Action<string>? _told;
        private static Dispatcher? _watched;
        private static bool _hooked;

        public static string LogFile => Path.Combine(Paths.ProgramLogs, "window-errors.log");

        /// <summary>Setting it starts catching: errors on the UI thread are marked handled and told here.</summary>
        public static Action<string>? Told
        {
            get => _told;
            set
            {
                _told = value;
                if (value == null) return;
                // Watched per dispatcher: a new UI dispatcher (as between headless tests) is hooked again.
                if (_watched != Dispatcher.UIThread)
                {
                    _watched = Dispatcher.UIThread;
                    _watched.UnhandledException += (_, e) =>
                    {
                        e.Handled = true;
                        Write("window", e.Exception);
                        _told?.Invoke(e.Exception.Message);
                    };
                }
                if (_hooked) return;
                _hooked = true;
                TaskScheduler.UnobservedTaskException += (_, e) =>
                {
                    Write("task", e.Exception);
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
