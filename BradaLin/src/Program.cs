/*
 * Entry point that reads the command line and then takes one of two paths. With --self-test it
 * sets up Avalonia without a window loop, builds a MainWindow, runs the self-test and turns its
 * result into the exit code. Otherwise it must win OneWindow.Claim, clear dead sessions, apply the
 * saved language and set the process app ID before it starts the desktop lifetime. A startup
 * exception goes to Guard.StartFailed and gives exit code 1.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Fonts;
using BradaLin.Core;
using System;
using System.Runtime.InteropServices;

namespace BradaLin
{
internal class Program
{
    [DllImport("shell32.dll", EntryPoint = "SetCurrentProcessExplicitAppUserModelID", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    [STAThread]
    public static int Main(string[] args)
    {
        bool selfTest = false;
        // Flags match without regard to case, and unknown arguments are skipped. "--to" takes the
        // next argument as the report path, trimmed of spaces and quotes; as the last argument it
        // is ignored.
        for (int i = 0; i < args.Length; i++)
        {
            if (Is(args[i], "--self-test"))
                selfTest = true;
            else if (Is(args[i], "--to") && i + 1 < args.Length)
                Core.SelfTest.ReportFile = args[++i].Trim().Trim('"');
            else if (Is(args[i], "--just-built"))
                Core.SelfTest.JustBuilt = true;
        }
        if (selfTest)
            return SelfTest();

        // If the claim fails, the process exits with 0 and opens no window.
        if (!OneWindow.Claim("BradaLin"))
            return 0;
        Paths.DropDeadSessions();
        // Failures in the language and app ID steps are swallowed so that startup goes on.
        try
        {
            Lang.Set(Settings.Load().LanguageInUse);
        }
        catch
        {
        }
        try
        {
            SetCurrentProcessExplicitAppUserModelID("Briterel.GetTools");
        }
        catch
        {
        }
        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            return Environment.ExitCode;
        }
        catch (Exception error)
        {
            Guard.StartFailed(error);
            return 1;
        }
    }

    private static bool Is(string arg, string word) =>
        string.Equals(arg, word, StringComparison.OrdinalIgnoreCase);

    private static int SelfTest()
    {
        try
        {
            BuildAvaloniaApp().SetupWithoutStarting();
            new MainWindow();
            // A passing run returns 0, while a failed run or any exception returns 2.
            return Core.SelfTest.Run() ? 0 : 2;
        }
        catch (Exception error)
        {
            try
            {
                Console.Error.WriteLine(error);
            }
            catch
            {
            }
            return 2;
        }
        finally
        {
            // Runs on both the pass path and the exception path.
            Paths.DropSession();
        }
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .ConfigureFonts(fonts => fonts.AddFontCollection(new EmbeddedFontCollection(
                new Uri("fonts:JetBrainsMono"),
                new Uri("avares://BradaLin/Assets/Fonts/JetBrainsMono"))))
            .With(new Win32PlatformOptions { OverlayPopups = true })
            .LogToTrace();
}
}
