/*
 * Tests the frame of the main window, built headless under Avalonia: switching between Russian and
 * English wording and keeping that choice in the settings file, falling back to defaults when the
 * settings file is damaged, restoring the saved size and look, ordering terminal history and its
 * flyout, the self-test report, the error guard's log and status line, the machine badges and the
 * service row. Every test starts and ends with the settings file and terminal.json deleted, so
 * each one sees a first start. Controls are reached by name through TestWindow, and clicks are
 * raised as routed events rather than as pointer input.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BradaLin.Core;

using static BradaLin.Tests.TestWindow;

namespace BradaLin.Tests;

// The window's frame: language, settings, terminal memory, self-test, error guard, machine badges.
public class ShellTests : IDisposable
{
    /// <summary>
    /// Terminal history file under the config folder, deleted around each test so commands from one
    /// test never show up in another.
    /// </summary>
    private static readonly string TerminalFile = Path.Combine(Paths.Config, "terminal.json");

    /// <summary>
    /// xUnit makes a new instance for every test, so this clean-up runs before each test.
    /// </summary>
    public ShellTests() => Forget();

    public void Dispose()
    {
        Forget();
        // Lang.Set is static, so the language outlives the test; it is put back to Russian because
        // the other tests assert Russian texts.
        Lang.Set("ru");
    }

    private static void Forget()
    {
        File.Delete(Settings.FilePath);
        File.Delete(TerminalFile);
    }

    [AvaloniaFact]
    public void LanguageSwitchRewordsTheWindowBothWaysAndIsKept()
    {
        // The window opens in Russian because the constructor removed any saved language.
        var window = new MainWindow();
        var settings = Named<ToggleButton>(window, "SheetSettings");
        var command = Named<TextBox>(window, "CommandBox");
        Assert.Equal("НАСТРОЙКИ", settings.Content);

        // The click is expected to reword the label, the tooltip, the placeholder and the status
        // at once, and to write the choice to the settings file.
        Click(Named<ToggleButton>(window, "LangEn"));
        Assert.Equal("SETTINGS", settings.Content);
        Assert.Equal("Window settings: default downloads folder, colours, fonts and sizes.", ToolTip.GetTip(settings));
        Assert.Equal("command", command.PlaceholderText);
        Assert.Equal("Ready.", Named<TextBlock>(window, "StatusText").Text);
        Assert.Equal("en", Settings.Load().LanguageInUse);

        // Switching back checks that rewording also works from English to Russian, not only away
        // from the Russian texts.
        Click(Named<ToggleButton>(window, "LangRu"));
        Assert.Equal("НАСТРОЙКИ", settings.Content);
        Assert.Equal("команда", command.PlaceholderText);
        Assert.Equal("ru", Settings.Load().LanguageInUse);
    }

    [AvaloniaFact]
    public void TranslationKnowsUpperCaseAndLineByLineTexts()
    {
        // The table is keyed by Russian text: an upper-case source gives upper-case English, a
        // multi-line text is translated line by line with unknown lines kept, Lang.F translates
        // the format before filling {0} with 3, and text with no entry comes back unchanged.
        Lang.Set("en");
        Assert.Equal("DONE", Lang.T("ГОТОВО"));
        Assert.Equal("Cancelled.\nсвоя строка", Lang.T("Отменено.\nсвоя строка"));
        Assert.Equal("Command queued (3): it runs when the operation ends.", Lang.F("Команда в очереди ({0}): пойдёт, когда закончится операция.", 3));
        Assert.Equal("не из окна", Lang.T("не из окна"));
    }

    /// <summary>
    /// Needs no UI thread, so it is a plain xUnit fact.
    /// </summary>
    [Fact]
    public void DamagedSettingsFileLoadsDefaults()
    {
        Directory.CreateDirectory(Paths.Config);
        // The JSON is cut off after a key, and Load must drop the whole file: even the readable
        // look value is not kept, so look comes back as codedark.
        File.WriteAllText(Settings.FilePath, "{\"look\": \"light\", \"log_size\": ");
        var settings = Settings.Load();
        Assert.Equal("codedark", settings.Look);
        Assert.Equal(10.5, settings.LogSize);
        Assert.Equal("downloads", settings.Target);
        Assert.Equal("ru", settings.LanguageInUse);
    }

    [AvaloniaFact]
    public void WindowStartsWithTheKeptSizeAndLook()
    {
        // Saved before the window exists, so its constructor reads these values.
        new Settings { Look = "light", Width = 1200, Height = 700 }.Save();
        var window = new MainWindow();
        Assert.Equal(1200, window.Width);
        // The light look shows up as the checked ThemeLight menu item.
        Assert.True(window.FindControl<MenuItem>("ThemeLight")!.IsChecked);
    }

    [Fact]
    public void TerminalHistoryPutsTheLastUsedFirstAndPinnedAboveThat()
    {
        // A new memory, not loaded from disk, so this test does not depend on the history file.
        var memory = new TerminalMemory();
        memory.Used("dir");
        memory.Used("ver");
        memory.Used("echo hi");
        memory.Used("dir");
        // Using dir a second time moves it to the front instead of adding it twice, so
        // newest-first gives dir, echo hi, ver.
        Assert.Equal(["dir", "echo hi", "ver"], memory.Recall());
        memory.Pin("ver", true);
        memory.Remove("echo hi");
        // A pinned entry goes above the more recent dir, and the removed command is no longer
        // recalled.
        Assert.Equal(["ver", "dir"], memory.Recall());
    }

    [AvaloniaFact]
    public void HistoryListFiltersPinsAndPutsACommandIntoTheBox()
    {
        var memory = TerminalMemory.Load();
        memory.Used("echo one");
        memory.Used("ls -la");
        // Saved to the history file so the window's own load picks these two commands up.
        memory.Save();
        var window = new MainWindow();
        // Shown so the flyout has a window to open in.
        window.Show();
        var button = Named<Button>(window, "CommandHistoryButton");
        var flyout = (Flyout)button.Flyout!;
        flyout.ShowAt(button);
        // Drains the dispatcher queue so the flyout content exists before the test reads it.
        Dispatcher.UIThread.RunJobs();
        // The content is expected to be a search box followed by a scroller whose panel holds one
        // row per command.
        var panel = (StackPanel)flyout.Content!;
        var search = (TextBox)panel.Children[0];
        var lines = (StackPanel)((ScrollViewer)panel.Children[1]).Content!;
        Assert.Equal(2, lines.Children.Count);

        // The upper-case search still matches echo one, so the filter ignores case.
        search.Text = "ECHO";
        Dispatcher.UIThread.RunJobs();
        var row = Assert.IsType<Grid>(Assert.Single(lines.Children));
        // The first child of a row is the pin button; pinning is expected to reach the history
        // file at once.
        Click(row.Children[0]);
        Assert.Contains("echo one", TerminalMemory.Load().Pinned);

        // The row is read from the list again after the pin click rather than reused; its second
        // child puts the command into the command box.
        row = (Grid)lines.Children[0];
        Click(row.Children[1]);
        Assert.Equal("echo one", Named<TextBox>(window, "CommandBox").Text);
        window.Close();
    }

    [AvaloniaFact]
    public void SelfTestBuildsEveryPageAndWritesItsReport()
    {
        _ = new MainWindow();
        // A unique temporary report name, so repeated runs never read an old report.
        string report = Path.Combine(Path.GetTempPath(), "bradalin-self-test-" + Guid.NewGuid().ToString("N") + ".txt");
        SelfTest.ReportFile = report;
        // JustBuilt is expected to add the just built line to the report.
        SelfTest.JustBuilt = true;
        try
        {
            Assert.True(SelfTest.Run());
            string text = File.ReadAllText(report);
            Assert.Contains("just built", text);
            Assert.Contains("door ready: yes", text);
            Assert.Contains(": built (", text);
            // Run returned true, and the report then ends with OK.
            Assert.EndsWith("OK", text.Trim());
        }
        finally
        {
            // SelfTest keeps these as static state, so they are reset even when an assertion above
            // fails.
            SelfTest.ReportFile = "";
            SelfTest.JustBuilt = false;
            File.Delete(report);
        }
    }

    [AvaloniaFact]
    public void WindowErrorIsLoggedAndToldInTheStatusLine()
    {
        var window = new MainWindow();
        string mark = "window-test-error-" + Guid.NewGuid().ToString("N");
        // Run through the dispatcher's own loop, which hands an uncaught error to its handlers.
        var over = new CancellationTokenSource();
        Dispatcher.UIThread.Post(() => throw new InvalidOperationException(mark));
        // Background priority runs after the throw posted at the default priority, so the loop
        // ends only once the error has gone through the handlers.
        Dispatcher.UIThread.Post(over.Cancel, DispatcherPriority.Background);
        // MainLoop blocks until the token is cancelled.
        Dispatcher.UIThread.MainLoop(over.Token);
        Assert.Contains(mark, File.ReadAllText(Guard.LogFile));
        // The status line shows a fixed message in Russian, not the exception text.
        Assert.Equal("Ошибка окна записана в logs.", Named<TextBlock>(window, "StatusText").Text);

        // StartFailed handles an error raised before any window exists and writes to the same log
        // file.
        Guard.StartFailed(new Exception("start-" + mark));
        Assert.Contains("start-" + mark, File.ReadAllText(Guard.LogFile));
    }

    [AvaloniaFact]
    public void MachineBadgesShowThisMachine()
    {
        var window = new MainWindow();
        var texts = Named<WrapPanel>(window, "MachineRow").Children
            .Where(badge => badge.IsVisible).Select(badge => ((TextBlock)((Border)badge).Child!).Text).ToList();
        Assert.Contains(Environment.MachineName, texts);
        // RAM and free space differ from machine to machine, so only a fixed prefix or suffix of
        // those badges is checked.
        Assert.Contains(texts, text => text!.StartsWith("ОЗУ "));
        // The rights badge depends on whether this test process runs elevated, so the expected
        // text is picked the same way.
        Assert.Contains(SystemInfo.Elevated ? "Администратор" : "Обычные права", texts);
        Assert.Contains(texts, text => text!.Contains(" ГБ свободно"));
    }

    [AvaloniaFact]
    public void LanguageAndThemeButtonsSurviveTheServiceRow()
    {
        var window = new MainWindow();
        window.Show();
        var service = Named<StackPanel>(window, "ServiceRow");
        // The service row fills in after the window is shown; once it has children, the three
        // toggles must still be in the visual tree and not detached by that fill.
        Until(() => service.Children.Count > 0);
        foreach (var name in new[] { "LangRu", "LangEn", "ThemeButton" })
            Assert.True(Named<ToggleButton>(window, name).IsAttachedToVisualTree(), name);
        window.Close();
    }
}
