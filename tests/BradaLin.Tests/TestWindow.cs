/*
 * Helpers that the window tests import with using static: they fetch controls by name or by
 * automation id, raise clicks as routed events, and poll the UI dispatcher until a condition
 * holds. Until is the waiting step the others build on: Started waits for the ready status, Opened
 * walks from section to page to run button, and Dialog waits for an owned window of a given type.
 * The helpers keep no state of their own and always read the current control tree.
 */
using System.Diagnostics;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;

namespace BradaLin.Tests;

// The window as the tests drive it: its named controls, clicks, and waits on the dispatcher.
static class TestWindow
{
    /// <summary>
    /// FindControl looks up the control's Name; the null-forgiving result means a wrong name only
    /// fails later, where the control is used.
    /// </summary>
    public static T Named<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    /// <summary>
    /// Searches logical descendants by automation id, which also reaches controls built in code; it
    /// returns null when nothing matches, and callers read that as not built yet.
    /// </summary>
    public static Control? Find(Control root, string id) =>
        root.GetLogicalDescendants().OfType<Control>().FirstOrDefault(one => AutomationProperties.GetAutomationId(one) == id);

    /// <summary>
    /// Raises Click directly, without pointer input, so it works on any control the caller passes.
    /// </summary>
    public static void Click(Control button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static void Until(Func<bool> done, int seconds = 60)
    {
        var clock = Stopwatch.StartNew();
        // Each pass runs pending dispatcher jobs and sleeps 20 ms, so work posted back to the UI
        // thread can finish; 60 seconds allows about 3000 passes.
        while (!done() && clock.Elapsed < TimeSpan.FromSeconds(seconds))
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
        // Checked once more after the loop, so a condition that became true during the last pass
        // still passes.
        Assert.True(done(), "timed out");
    }

    // Every text under a control, plain or in runs.
    public static string Texts(Control root) =>
        string.Join("\n", root.GetLogicalDescendants().OfType<TextBlock>()
            .Select(one => one.Text + string.Concat((one.Inlines ?? []).OfType<Run>().Select(run => run.Text))));

    public static string Log(Window window) => Texts(Named<StackPanel>(window, "LogPages"));

    public static string Status(Window window) => Named<TextBlock>(window, "StatusText").Text ?? "";

    public static string Outcome(Window window) => Named<TextBlock>(window, "OutcomeText").Text ?? "";

    public static MainWindow Started()
    {
        MainWindow window = new();
        window.Show();
        // Waits for the Russian ready status, so tests act only after start-up has finished.
        Until(() => Status(window) == "Готово.");
        return window;
    }

    // A page's run button, once the page is open.
    public static Control Opened(Window window, string section, string page, string run)
    {
        // Section and page buttons are built only after their parent is clicked, so each step
        // waits for the next id to exist.
        Click(Find(window, "section_" + section)!);
        Until(() => Find(window, "page_" + section + "_" + page) != null);
        Click(Find(window, "page_" + section + "_" + page)!);
        Until(() => Find(window, run) != null);
        return Find(window, run)!;
    }

    // The question the window put over itself.
    public static T Dialog<T>(Window window) where T : Window
    {
        // OwnedWindows holds the windows opened with this window as their owner.
        Until(() => window.OwnedWindows.OfType<T>().Any());
        return window.OwnedWindows.OfType<T>().First();
    }

    public static void Answer(Window dialog, string button) =>
        Click(dialog.GetLogicalDescendants().OfType<Button>().First(one => one.Name == button));
}
