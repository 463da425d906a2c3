using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace BradaLin.Core
{
    /// <summary>
    /// "--self-test": with the window already built off-screen, asks the door for the program's
    /// description and builds every page's form. The report goes to ReportFile, or to stdout.
    /// </summary>
    public static class SelfTest
    {
        public static string ReportFile { get; set; } = "";

        /// <summary>Set by "--just-built": the self-test runs right after a build, and the report says so.</summary>
        public static bool JustBuilt { get; set; }

        public static bool Run()
        {
            var report = new List<string>
            {
                "BradaLin self-test" + (JustBuilt ? " (just built)" : ""),
                "version: " + (Paths.Version ?? "unknown"),
                "root: " + Paths.Root,
                "window: built",
                "door ready: " + (Door.Ready ? "yes" : "no - " + Door.Trouble),
            };
            bool ok = Door.Ready;
            if (ok)
            {
                // The door's task runs on the thread pool, so its awaits never wait for this (UI) thread.
                var (told, error) = Task.Run(Door.Describe).GetAwaiter().GetResult();
                if (told == null)
                {
                    report.Add("describe: FAILED - " + error);
                    ok = false;
                }
                else
                {
                    report.Add($"describe: {told.Layout.Sections.Count} sections");
                    var store = new ValueStore(told.Layout.Shared);
                    foreach (Section section in told.Layout.Sections)
                        foreach (Page page in section.Pages)
                        {
                            int built = 0;
                            try
                            {
                                foreach (Node node in page.Operations)
                                {
                                    if (node.Fields.Count == 0) continue;
                                    new Views.Form(store.Of(page), () => { }).Build(node, out _);
                                    built++;
                                }
                                report.Add($"{section.Id}/{page.Id}: built ({built} forms)");
                            }
                            catch (Exception failure)
                            {
                                report.Add($"{section.Id}/{page.Id}: FAILED - {failure.GetType().Name}: {failure.Message}");
                                ok = false;
                            }
                        }
                }
            }
            report.Add(ok ? "OK" : "FAILED");
            string text = string.Join(Environment.NewLine, report) + Environment.NewLine;
            if (ReportFile.Length > 0)
            {
                string? folder = Path.GetDirectoryName(Path.GetFullPath(ReportFile));
                if (folder != null) Directory.CreateDirectory(folder);
                File.WriteAllText(ReportFile, text);
            }
            else
                Console.Out.Write(text);
            return ok;
        }
    }
}
