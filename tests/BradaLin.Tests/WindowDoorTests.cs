/*
 * Drives the whole window against the worker script in the repository: start-up, a run from a
 * page's button, a stop request, and a start with the script moved away. Each test writes a
 * settings file with the output target and clears terminal history, and Dispose deletes both
 * again. Tests wait on the status, outcome and log texts instead of fixed delays, because results
 * come in after the click returns.
 */
using System.Diagnostics;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using BradaLin.Core;

using static BradaLin.Tests.TestWindow;

namespace BradaLin.Tests;

// The window's start, runs and stop through the door, against the worker stand-in.
public class WindowDoorTests : IDisposable
{
    public WindowDoorTests()
    {
        // Runs land in the stand-in's own output folder, not the machine's Downloads.
        Directory.CreateDirectory(Paths.Config);
        File.WriteAllText(Settings.FilePath, "{\"target\": \"output\"}");
        File.Delete(Path.Combine(Paths.Config, "terminal.json"));
    }

    public void Dispose()
    {
        File.Delete(Settings.FilePath);
        File.Delete(Path.Combine(Paths.Config, "terminal.json"));
    }

    [AvaloniaFact]
    public void StartShowsWhatTheWorkerDescribes()
    {
        MainWindow window = Started();
        // Every listed section and service button must exist and be enabled once start-up is done;
        // opening the GPU page checks that the page builds its run button.
        foreach (string id in new[] { "section_winget", "section_drivers", "section_system", "run_self_check", "run_clear_output" })
            Assert.True(Find(window, id) is { IsEnabled: true }, id);
        Opened(window, "drivers", "gpu", "run_gpu_drivers");
        window.Close();
    }

    [AvaloniaFact]
    public void MissingWorkerIsNamedAndNothingRuns()
    {
        string script = Paths.DoorScript;
        // Moved aside rather than deleted, and moved back in finally, so later tests still find
        // the script even if this one fails.
        File.Move(script, script + ".away");
        try
        {
            MainWindow window = new();
            window.Show();
            // There is no wait for the ready status here; the cards note naming the script path
            // appears instead.
            Until(() => Named<TextBlock>(window, "CardsNote").IsVisible);
            Assert.Contains(script, Named<TextBlock>(window, "CardsNote").Text);
            // No run button is built when the worker script could not be started.
            Assert.Null(Find(window, "run_self_check"));
            window.Close();
        }
        finally { File.Move(script + ".away", script); }
    }

    [AvaloniaFact]
    public void RunFromItsButtonShowsLineOutputOutcomeAndResult()
    {
        MainWindow window = Started();
        string result = Path.Combine(Paths.Root, "output", "gpu_drivers.json");
        // Deleted first, so finding the file afterwards shows that this run wrote it.
        File.Delete(result);
        Click(Opened(window, "drivers", "gpu", "run_gpu_drivers"));
        Until(() => Outcome(window) == "ГОТОВО");
        string log = Log(window);
        Assert.Contains("[GUI] gpu_drivers", log);
        Assert.Contains("step 3 of 3", log);
        // The worker's event lines are taken in by the window and are not printed to the log.
        Assert.DoesNotContain("@@event", log);
        Assert.Contains("===== OK:", log);
        Assert.True(File.Exists(result));
        window.Close();
    }

    [AvaloniaFact]
    public void StopAsksTheWorkerAndTheRunEndsStopped()
    {
        MainWindow window = Started();
        Click(Opened(window, "windows", "edition", "run_make_answer_file"));
        // Stop is pressed only after the first step is logged, so the worker is in the middle of
        // the run when asked to stop.
        Until(() => Log(window).Contains("step 1 of"));
        Click(Named<Button>(window, "StopButton"));
        Until(() => Outcome(window) == "ОСТАНОВЛЕНО");
        // The worker reports that it found the stop file, and the run then ends with the STOPPED
        // banner.
        Assert.Contains("stop file found", Log(window));
        Assert.Contains("===== STOPPED:", Log(window));
        window.Close();
    }
}
