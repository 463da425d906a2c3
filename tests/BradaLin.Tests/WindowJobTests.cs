/*
 * Tests the window's behaviour beyond a plain run, against the same worker script: a gate that
 * refuses a run and explains why in a dialog, folders typed into the downloads and source boxes, a
 * confirmation before a dangerous operation, a secret asked for in a prompt and kept out of the
 * log, the package inventory read when the winget section opens, the one-window guard at process
 * start, the about and settings sheets, typed commands queued behind a run, card and version
 * buttons that run an operation for one item, and pinning in an image list. Each test saves
 * settings with the output target and clears terminal history. Tests that need a source folder
 * create a temporary one and delete it in finally. Dialogs are found as windows owned by the main
 * window and answered by clicking one of their named buttons.
 */
using System.Diagnostics;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using BradaLin.Core;
using BradaLin.Views;

using static BradaLin.Tests.TestWindow;

namespace BradaLin.Tests;

// The window's questions, sheets, terminal pane and start guard, against the worker stand-in.
public class WindowJobTests : IDisposable
{
    /// <summary>
    /// Terminal history file, deleted around each test so typed commands do not carry over between
    /// tests.
    /// </summary>
    static readonly string TerminalFile = Path.Combine(Paths.Config, "terminal.json");

    public WindowJobTests()
    {
        Directory.CreateDirectory(Paths.Config);
        new Settings { Target = "output" }.Save();
        File.Delete(TerminalFile);
    }

    public void Dispose()
    {
        File.Delete(Settings.FilePath);
        File.Delete(TerminalFile);
    }

    [AvaloniaFact]
    public void GateRefusalIsShownAndNothingRuns()
    {
        // A fresh empty folder set as the source, so the gate finds no files to offer.
        string empty = Directory.CreateTempSubdirectory("bradalin-empty-").FullName;
        try
        {
            new Settings { Target = "output", SourceFolder = empty }.Save();
            MainWindow window = Started();
            // The gate runs when the button is clicked and refuses before anything reaches the
            // worker.
            Click(Opened(window, "windows", "image", "run_inspect_image"));
            AskDialog dialog = Dialog<AskDialog>(window);
            // The refusal must say there are no files and name the empty folder.
            Assert.Contains("нет файлов", Texts(dialog));
            Assert.Contains(empty, Texts(dialog));
            Answer(dialog, "AskOk");
            // Waiting for the dialog to close and for the button to be enabled again shows the
            // window has left its busy state.
            Until(() => window.OwnedWindows.Count == 0 && Find(window, "run_inspect_image")!.IsEnabled);
            Assert.Contains("нет файлов", Status(window));
            // Nothing reached the worker: the operation id never appears in the log, and the
            // outcome still shows the dash it has before any run.
            Assert.DoesNotContain("inspect_image", Log(window));
            Assert.Equal("—", Outcome(window));
            window.Close();
        }
        finally { Directory.Delete(empty, true); }
    }

    [AvaloniaFact]
    public void FoldersTypedIntoTheDownloadsAndSourceBoxesReachTheRun()
    {
        string typed = Directory.CreateTempSubdirectory("bradalin-target-").FullName;
        try
        {
            MainWindow window = Started();
            // The box is expected to take the folder when Enter is pressed, raised here as a
            // KeyDown event after setting the text.
            void Type(string box, string folder)
            {
                Named<TextBox>(window, box).Text = folder;
                Named<TextBox>(window, box).RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
            }
            Type("TargetBox", typed);
            Click(Opened(window, "drivers", "gpu", "run_gpu_drivers"));
            Until(() => Outcome(window) == "ГОТОВО");
            // The result file in the typed folder shows the run used the box's folder instead of
            // the output folder from the settings.
            Assert.True(File.Exists(Path.Combine(typed, "gpu_drivers.json")));

            string missing = Path.Combine(typed, "missing");
            // A source folder that does not exist gets its own refusal, which names the path.
            Type("SourceBox", missing);
            Click(Opened(window, "windows", "image", "run_inspect_image"));
            AskDialog dialog = Dialog<AskDialog>(window);
            Assert.Contains("Папки-источника нет", Texts(dialog));
            Assert.Contains(missing, Texts(dialog));
            Answer(dialog, "AskOk");
            window.Close();
        }
        finally { Directory.Delete(typed, true); }
    }

    [AvaloniaFact]
    public void DangerousOperationAsksFirst()
    {
        // A marker file that the clear operation may remove only after the user confirms.
        string mark = Path.Combine(Paths.Root, "output", "keep-me.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(mark)!);
        File.WriteAllText(mark, "x");
        MainWindow window = Started();
        Control clear = Find(window, "run_clear_output")!;

        Click(clear);
        AskDialog dialog = Dialog<AskDialog>(window);
        Assert.Contains("Очистить output", dialog.Title);
        // Cancel leaves the file in place, and the status shows the cancel message.
        Answer(dialog, "AskCancel");
        Until(() => window.OwnedWindows.Count == 0 && Status(window) == "Отменено.");
        Assert.True(File.Exists(mark));

        Click(clear);
        // Yes sends the operation to the worker, which logs each file it removes.
        Answer(Dialog<AskDialog>(window), "AskYes");
        Until(() => Outcome(window) == "ГОТОВО");
        Assert.Contains("removed keep-me.txt", Log(window));
        Assert.False(File.Exists(mark));
        window.Close();
    }

    [AvaloniaFact]
    public void SecretGoesToTheWorkerOnly()
    {
        // Ten characters long; the worker is expected to report only that count.
        const string secret = "Tajna-42!x";
        MainWindow window = Started();
        Click(Opened(window, "system", "account", "run_set_password"));
        PromptDialog prompt = Dialog<PromptDialog>(window);
        // Single also checks that the prompt holds exactly one text box.
        prompt.GetLogicalDescendants().OfType<TextBox>().Single().Text = secret;
        Answer(prompt, "PromptOk");
        Until(() => Outcome(window) == "ГОТОВО");
        string log = Log(window);
        // The worker confirms that the secret arrived and gives its length, while the text itself
        // must never reach the log.
        Assert.Contains("password = (secret arrived, 10 characters)", log);
        Assert.DoesNotContain(secret, log);
        window.Close();
    }

    [AvaloniaFact]
    public void PackageInventoryIsReadAndCachedWhenWingetOpens()
    {
        // Deleted first, so the cache appearing shows that opening the section read the inventory.
        string cache = Path.Combine(Paths.Runtime, "package-inventory.json");
        File.Delete(cache);
        MainWindow window = Started();
        Click(Find(window, "section_winget")!);
        Until(() => File.Exists(cache));
        Assert.Contains("Git.Git", File.ReadAllText(cache));
        Until(() => Find(window, "standing") != null);
        // Once the inventory is read, the standing control is expected to show the installed label
        // in Russian.
        Assert.Contains("УСТАНОВЛЕНА", Texts(Find(window, "standing")!));
        window.Close();
    }

    [AvaloniaFact]
    public void SecondStartWhileTheWindowIsOpenEndsAtOnce()
    {
        // The test takes the one-window lock itself, as an open window would.
        Assert.True(OneWindow.Claim("BradaLin"));
        try
        {
            // Calls the program's entry point with no arguments; with the lock already taken it is
            // expected to return 0 right away, and finally releases the lock for later tests.
            object? code = typeof(App).Assembly.EntryPoint!.Invoke(null, [Array.Empty<string>()]);
            Assert.Equal(0, code);
        }
        finally { OneWindow.Release(); }
    }

    [AvaloniaFact]
    public void AboutSheetShowsVersionPlatformAndFolders()
    {
        MainWindow window = Started();
        // While open, the about sheet hides the zones, and a second click on the same toggle
        // brings them back.
        Click(Named<ToggleButton>(window, "SheetAbout"));
        string about = Texts(Named<StackPanel>(window, "SheetBody"));
        foreach (string shown in new[] { Paths.Version!, Settings.FilePath, Paths.Root, System.Runtime.InteropServices.RuntimeInformation.OSDescription })
            Assert.Contains(shown, about);
        Assert.False(Named<Control>(window, "Zones").IsVisible);
        Click(Named<ToggleButton>(window, "SheetAbout"));
        Assert.True(Named<Control>(window, "Zones").IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public void SettingsSheetSetsTheDownloadsFolderLookAndFonts()
    {
        new Settings { Target = "downloads" }.Save();
        MainWindow window = Started();
        TextBox target = Named<TextBox>(window, "TargetBox");
        // The box shows the short display form of a path, here the system Downloads folder.
        Assert.Equal(Paths.Short(Paths.SystemDownloads), target.Text);
        Click(Named<ToggleButton>(window, "SheetSettings"));

        // Chips are toggle buttons in the sheet body, found by their exact text.
        ToggleButton Chip(string name) => Named<StackPanel>(window, "SheetBody").GetLogicalDescendants()
            .OfType<ToggleButton>().First(one => (one.Content as string) == name);
        // Choosing output updates the box, the saved target and the chip's checked state all at
        // once.
        Click(Chip("OUTPUT ПРОГРАММЫ"));
        Assert.Equal(Paths.Short(Path.Combine(Paths.Root, "output")), target.Text);
        Assert.Equal("output", Settings.Load().Target);
        Assert.True(Chip("OUTPUT ПРОГРАММЫ").IsChecked);

        Click(Chip("DOWNLOADS WINDOWS"));
        Assert.Equal(Paths.Short(Paths.SystemDownloads), target.Text);
        Assert.Equal("downloads", Settings.Load().Target);

        // A look, a font and a size take at once and are kept; the reset button brings the defaults back.
        Click(Chip("BRITEREL LIGHT"));
        // The light look maps to Avalonia's Light theme variant.
        Assert.Equal(Avalonia.Styling.ThemeVariant.Light, Avalonia.Application.Current!.ActualThemeVariant);
        Click(Chip("Inter"));
        // The plus button raises the font shift by 0.5, so the base size of 13 becomes 13.5.
        Click(Named<StackPanel>(window, "SheetBody").GetLogicalDescendants().OfType<Button>().First(one => (one.Content as string) == "+"));
        Assert.Equal(13.5, window.FontSize);
        Assert.Equal(("light", "Inter", 0.5), (Settings.Load().Look, Settings.Load().UiFont, Settings.Load().UiShift));
        // The reset button brings back the codedark look, no chosen font and a shift of 0, and
        // saves them at once.
        Click(Named<StackPanel>(window, "SheetBody").GetLogicalDescendants().OfType<Button>().First(one => (one.Content as string) == "К УМОЛЧАНИЯМ"));
        Assert.Equal(13, window.FontSize);
        Assert.Equal(("codedark", "", 0d), (Settings.Load().Look, Settings.Load().UiFont, Settings.Load().UiShift));
        // App.Variant maps a look name to its theme variant.
        Assert.Equal(App.Variant("codedark"), Avalonia.Application.Current!.ActualThemeVariant);
        window.Close();
    }

    [AvaloniaFact]
    public void TypedCommandsShowOnlyTheirOwnOutputQueueClearAndWiden()
    {
        MainWindow window = Started();
        TextBox box = Named<TextBox>(window, "CommandBox");
        Click(Named<Control>(window, "ShellCmd"));
        // A POSIX shell line: after one second it prints typed-42, because 6*7 is computed by the
        // shell.
        box.Text = "sleep 1; echo typed-$((6*7))";
        Click(Named<Button>(window, "CommandRunButton"));
        // The stop button shows while the command runs, so the next command is typed during that
        // run.
        Until(() => Named<Button>(window, "StopButton").IsVisible);
        // Typed during the run, the PS command waits for it, with its own shell.
        Click(Named<Control>(window, "ShellPwsh"));
        // Prints ps-42 and exits with code 4, which turns the outcome into an error.
        box.Text = "Write-Output ('ps-' + 6*7); exit 4";
        Click(Named<Button>(window, "CommandRunButton"));
        // The command is queued at position 1 instead of starting.
        Assert.StartsWith("Команда в очереди (1)", Status(window));
        Until(() => Outcome(window) == "ОШИБКА");
        string log = Log(window);
        // The queued command runs after the first one, so typed-42 comes before ps-42 in the log.
        Assert.True(log.IndexOf("typed-42") < log.IndexOf("ps-42"), log);
        Assert.Contains("код выхода 4", log);
        // Typed commands show only their own output, without marker lines for the command or its
        // exit.
        Assert.DoesNotContain("[CMD]", log);
        Assert.DoesNotContain("[EXIT]", log);

        Click(Named<Button>(window, "ClearLogButton"));
        Assert.Equal("", Log(window));

        Control left = Named<Control>(window, "LeftZone");
        // The wide-log button toggles the left zone's visibility.
        Click(Named<Button>(window, "WideLogButton"));
        Assert.False(left.IsVisible);
        Click(Named<Button>(window, "WideLogButton"));
        Assert.True(left.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public void CardAndVersionButtonsRunTheirOperationForOneItem()
    {
        MainWindow window = Started();
        string output = Path.Combine(Paths.Root, "output");
        // Deleted so the results checked below come only from this test.
        foreach (string result in new[] { "package_archive.json", "vendor_link.json" })
            File.Delete(Path.Combine(output, result));
        // Opened returns the card's archive button, and clicking it runs the archive operation for
        // that one package.
        Click(Opened(window, "winget", "apps", "card_archive_Git.Git"));
        Until(() => Outcome(window) == "ГОТОВО");
        Assert.Contains("download_package_id = Git.Git", Log(window));
        Assert.Contains("Git.Git", File.ReadAllText(Path.Combine(output, "package_archive.json")));

        // The download page goes to the desktop's browser opener, here the stand-in in bin/.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Paths.Root, "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Click(Find(window, "card_page_Git.Git")!);
        Until(() => Status(window) == "Открыто: https://www.example.org/git");
        Assert.EndsWith("https://www.example.org/git\n", File.ReadAllText(Path.Combine(Paths.Root, "state", "opened.txt")));

        Opened(window, "drivers", "gpu", "run_gpu_drivers");
        Until(() => Find(window, "card_link_nvidia-572.16") != null);
        Click(Find(window, "card_link_nvidia-572.16")!);
        // The version button runs the vendor link operation for that one version, and the status
        // names it.
        Until(() => Status(window).StartsWith("Готово:") && Status(window).Contains("572.16"));
        Assert.Contains("nvidia-572.16", File.ReadAllText(Path.Combine(output, "vendor_link.json")));
        window.Close();
    }

    [AvaloniaFact]
    public void APinnedImageComesBackFirstWhenTheListIsAskedAgain()
    {
        string source = Directory.CreateTempSubdirectory("bradalin-images-").FullName;
        // The z_ prefix sorts after a.iso, so a.iso is the first row until the pin; the Guid keeps
        // the name unique.
        string image = "z_" + Guid.NewGuid().ToString("N") + ".iso";
        File.WriteAllText(Path.Combine(source, "a.iso"), "");
        File.WriteAllText(Path.Combine(source, image), "");
        try
        {
            new Settings { Target = "output", SourceFolder = source }.Save();
            MainWindow window = Started();
            Opened(window, "windows", "image", "run_inspect_image");
            // Waits until the field has become a button, opens its flyout, drains the dispatcher
            // and finds the id inside the flyout content.
            Control Opens(string id)
            {
                Until(() => Find(window, "field_image_file") is Button);
                Button list = (Button)Find(window, "field_image_file")!;
                list.Flyout!.ShowAt(list);
                Dispatcher.UIThread.RunJobs();
                return Find((Control)((Flyout)list.Flyout).Content!, id)!;
            }
            // The key of the list's first row, from any control in one of its rows.
            string FirstRow(Control inList) =>
                AutomationProperties.GetAutomationId(((Grid)((StackPanel)inList.GetLogicalParent()!.GetLogicalParent()!).Children[0]).Children[1])!;
            Control pin = Opens("pin_image_file_" + image);
            Assert.Equal("field_image_file_a.iso", FirstRow(pin));
            Click(pin);
            string pins = Path.Combine(Paths.Root, "state", "pins.json");
            // Pinning is written to state/pins.json, and the wait covers that write.
            Until(() => File.Exists(pins) && File.ReadAllText(pins).Contains(image));
            // Refresh asks for the list again, and the pinned image must now be the first row.
            Click(Opens("refresh_image_file"));
            Assert.Equal("field_image_file_" + image, FirstRow(Opens("field_image_file_" + image)));
            window.Close();
        }
        finally { Directory.Delete(source, true); }
    }
}
