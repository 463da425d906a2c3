using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BradaLin.Core
{
    /// <summary>What one worker call answered.</summary>
    public sealed record Reply(int Code, string Out, string Err);

    /// <summary>One event line of a run: progress, the current activity or the end.</summary>
    public sealed class DoorEvent
    {
        public string Kind { get; set; } = "";
        public double Progress { get; set; }
        public string Activity { get; set; } = "";
        public string Outcome { get; set; } = "";
        public string Message { get; set; } = "";
    }

    /// <summary>The bridge to the worker: every call is its command line plus arguments.</summary>
    public static class Door
    {
        /// <summary>What the package inventory knows of one package.</summary>
        public sealed class PackageState
        {
            public string Id { get; set; } = "";
            public string Version { get; set; } = "";
            public string Newest { get; set; } = "";
        }

        const string EventPrefix = "@@event ";

        static readonly JsonSerializerOptions Json = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = true,
        };

        public static bool Ready =>
            File.Exists(Paths.DoorScript) && (Paths.Python.Length > 0 || File.Exists(Paths.Door));

        /// <summary>What keeps the door shut; empty when it is ready.</summary>
        public static string Trouble =>
            !File.Exists(Paths.DoorScript) ? Lang.F("Нет движка программы: {0}", Paths.DoorScript)
            : !Ready ? Lang.F("Нет команды запуска движка: {0}", Paths.Door)
            : "";

        /// <summary>The worker's start, with the arguments after its script.</summary>
        static ProcessStartInfo Start(IEnumerable<string> args)
        {
            string python = Paths.Python;
            ProcessStartInfo start = new(python.Length > 0 ? python : Paths.Door)
            {
                WorkingDirectory = Paths.Root,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            if (python.Length > 0) start.ArgumentList.Add(Paths.DoorScript);
            foreach (string arg in args) start.ArgumentList.Add(arg);
            start.Environment["BRADALIN_SESSION"] = Paths.Session;
            start.Environment["PYTHONUNBUFFERED"] = "1";
            start.Environment["PYTHONIOENCODING"] = "utf-8";
            start.Environment.Remove("BRADALIN_SECRET");
            return start;
        }

        public static async Task<Reply> Call(string[] args, int timeoutMs)
        {
            using Process process = new() { StartInfo = Start(args) };
            try { process.Start(); }
            catch (Exception error) { return new Reply(-1, "", error.Message); }
            process.StandardInput.Close();
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            Task<string> errors = process.StandardError.ReadToEndAsync();
            using CancellationTokenSource timeout = new(timeoutMs);
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                return new Reply(-1, "", Lang.F("нет ответа за {0} с", timeoutMs / 1000));
            }
            return new Reply(process.ExitCode, await output, await errors);
        }

        /// <summary>The first thing the reply says: its output, its errors, or the exit code.</summary>
        static string Said(Reply reply) =>
            reply.Out.Trim() is { Length: > 0 } said ? said
            : reply.Err.Trim() is { Length: > 0 } why ? why
            : Lang.F("код выхода {0}", reply.Code);

        static string Why(Reply reply) =>
            reply.Err.Trim() is { Length: > 0 } why ? why : Said(reply);

        /// <summary>A call that hands the worker the page's values in a file of its own.</summary>
        static async Task<Reply> WithValues(List<string> args, string json, string source, string target)
        {
            string file = Path.Combine(Paths.Session, "ask-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                await File.WriteAllTextAsync(file, json);
                args.AddRange(["--values", file, "--source", source, "--target", target]);
                return await Call([.. args], 60000);
            }
            catch (Exception error) { return new Reply(-1, "", error.Message); }
            finally { try { File.Delete(file); } catch { } }
        }

        public static async Task<(Described? Told, string Error)> Describe()
        {
            Reply reply = await Call(["describe"], 60000);
            if (reply.Code != 0) return (null, Why(reply));
            Described? told;
            try { told = JsonSerializer.Deserialize<Described>(reply.Out, Json); }
            catch (JsonException error) { return (null, error.Message); }
            if (told == null) return (null, Said(reply));

            foreach (Section section in told.Layout.Sections)
                foreach (Page page in section.Pages)
                {
                    page.Section = section;
                    foreach (Node node in page.Operations) node.Page = page;
                }
            // Nodes outside the sections get a page of their own, with no section, so their values
            // have a home too.
            foreach (var (id, nodes) in new[]
            {
                ("service", told.Layout.Service),
                ("folders", told.Layout.Folders),
                ("card_operations", told.CardOperations),
            })
            {
                Page page = new() { Id = id, Operations = nodes };
                foreach (Node node in nodes) node.Page = page;
            }
            return (told, "");
        }

        public static async Task<IReadOnlyList<PackageState>?> Packages()
        {
            Reply reply = await Call(["packages"], 120000);
            if (reply.Code != 0) return null;
            try { return JsonSerializer.Deserialize<List<PackageState>>(reply.Out, Json); }
            catch (JsonException) { return null; }
        }

        /// <summary>Only a page that works on a source folder hands it to the worker.</summary>
        public static string SourceOf(Page page, string source) => page.Source ? source : "";

        /// <summary>Empty when the node may run, otherwise the refusal.</summary>
        public static async Task<string> Gate(string nodeId, string json, string source, string target)
        {
            Reply reply = await WithValues(["gate", nodeId], json, source, target);
            return reply.Code == 0 && reply.Out.Trim().Length == 0 ? "" : Said(reply);
        }

        sealed class OptionList
        {
            public List<Option> Options { get; set; } = new();
        }

        public static async Task<(List<Option> Options, string Error)> Options(string nodeId, string fieldId, string values, string source, string target)
        {
            Reply reply = await WithValues(["options", nodeId, fieldId], values, source, target);
            if (reply.Code != 0) return ([], Why(reply));
            try
            {
                return (JsonSerializer.Deserialize<OptionList>(reply.Out, Json)?.Options ?? [], "");
            }
            catch (JsonException error) { return ([], error.Message); }
        }

        /// <summary>Empty when the pin was kept, otherwise why not.</summary>
        public static async Task<string> Pin(string nodeId, string fieldId, string key, bool on)
        {
            Reply reply = await Call(["pin", nodeId, fieldId, key, on ? "--on" : "--off"], 60000);
            return reply.Code == 0 && reply.Out.Trim().Length == 0 && reply.Err.Trim().Length == 0 ? "" : Why(reply);
        }

        /// <summary>The run as the terminal shows it; the prompt's answer only as dots.</summary>
        public static string RunLine(string nodeId, string source, string target, Dictionary<string, string> changed, string prompt)
        {
            List<string> parts = [nodeId];
            if (source.Length > 0) parts.Add("source=" + source);
            if (target.Length > 0) parts.Add("target=" + target);
            foreach (var (key, value) in changed)
                if (key != prompt) parts.Add(key + "=" + value.Replace("\n", ", "));
            if (prompt.Length > 0) parts.Add(prompt + "=•••");
            return string.Join(" · ", parts);
        }

        /// <summary>Writes the run's values for the worker; empty when done, otherwise the error.</summary>
        public static string Prepare(string json)
        {
            try
            {
                string session = Paths.Session;
                File.Delete(Path.Combine(session, "stop"));
                File.WriteAllText(Path.Combine(session, "values.json"), json);
                return "";
            }
            catch (Exception error) { return error.Message; }
        }

        /// <summary>The start of a run; the secret goes in the environment, never on the command line.</summary>
        public static ProcessStartInfo Run(string nodeId, string source, string target, string prompt, string? secret)
        {
            List<string> args = ["run", nodeId, "--values", Path.Combine(Paths.Session, "values.json"),
                "--source", source, "--target", target];
            if (prompt.Length > 0) args.AddRange(["--prompt", prompt]);
            ProcessStartInfo start = Start(args);
            if (secret != null) start.Environment["BRADALIN_SECRET"] = secret;
            return start;
        }

        /// <summary>Asks the running worker to stop at its next step; empty when the signal was written.</summary>
        public static string AskToStop()
        {
            try
            {
                File.WriteAllText(Path.Combine(Paths.Session, "stop"), "");
                return "";
            }
            catch (Exception error) { return error.Message; }
        }

        /// <summary>The event an event line carries; null for any other line.</summary>
        public static DoorEvent? Read(string line)
        {
            if (!line.StartsWith(EventPrefix, StringComparison.Ordinal)) return null;
            try { return JsonSerializer.Deserialize<DoorEvent>(line[EventPrefix.Length..], Json); }
            catch (JsonException) { return null; }
        }
    }
}
