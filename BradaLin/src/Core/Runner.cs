using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace BradaLin.Core
{
    /// <summary>
    /// Runs one worker process at a time. Its lines reach Output in batches on the UI thread;
    /// Finished comes once, after the last batch.
    /// </summary>
    public sealed class Runner
    {
        readonly object _lock = new();
        List<string> _pending = new();
        Process? _process;
        bool _stopped;

        public bool Running => _process != null;

        public event Action<IReadOnlyList<string>>? Output;
        public event Action<int, bool>? Finished;

        /// <summary>Null when the process started, otherwise the reason.</summary>
        public string? Start(ProcessStartInfo start)
        {
            if (_process != null) return Lang.T("уже идёт другая операция");

            Process process = new() { StartInfo = start };
            try { process.Start(); }
            catch (Exception error)
            {
                process.Dispose();
                return error.Message;
            }
            process.StandardInput.Close();
            _process = process;
            _stopped = false;
            _ = Watch(process, Task.WhenAll(Pump(process.StandardOutput), Pump(process.StandardError)));
            return null;
        }

        async Task Pump(StreamReader reader)
        {
            while (await reader.ReadLineAsync() is { } line)
                Add(line);
        }

        void Add(string line)
        {
            bool first;
            lock (_lock)
            {
                first = _pending.Count == 0;
                _pending.Add(line);
            }
            // The first line of a batch schedules its delivery; later ones ride along.
            if (first)
                _ = Task.Delay(50).ContinueWith(_ => Dispatcher.UIThread.Post(Flush));
        }

        void Flush()
        {
            List<string> lines;
            lock (_lock)
            {
                if (_pending.Count == 0) return;
                lines = _pending;
                _pending = new();
            }
            Output?.Invoke(lines);
        }

        async Task Watch(Process process, Task pumps)
        {
            await process.WaitForExitAsync();
            // A child left holding the pipes must not keep the run open for ever.
            await Task.WhenAny(pumps, Task.Delay(2000));
            int code = process.ExitCode;
            Dispatcher.UIThread.Post(() =>
            {
                process.Dispose();
                // A run given up at close is not reported.
                if (_process != process) return;
                Flush();
                _process = null;
                Finished?.Invoke(code, _stopped);
            });
        }

        /// <summary>Ends the whole process tree at once.</summary>
        public void Stop()
        {
            if (_process is not { } process) return;
            _stopped = true;
            try { process.Kill(entireProcessTree: true); } catch { }
        }

        /// <summary>At close: a short wait for the worker to stop by itself, then the whole tree is
        /// ended. Nothing is reported afterwards.</summary>
        public void StopForClose()
        {
            if (_process is not { } process) return;
            _process = null;
            try
            {
                if (!process.WaitForExit(2000))
                {
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(2000);
                }
            }
            catch { }
        }
    }
}
