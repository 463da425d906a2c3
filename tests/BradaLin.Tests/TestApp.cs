using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(BradaLin.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]
// One application and one UI dispatcher for every test, as the window has in a run.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace BradaLin.Tests;

// The window's own App, on Avalonia's headless platform.
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
