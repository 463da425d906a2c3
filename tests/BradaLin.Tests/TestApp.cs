using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;

[assembly: AvaloniaTestApplication(typeof(BradaLin.Tests.TestApp))]
// One App and one UI dispatcher for all tests, as in the program (its error guard hooks the dispatcher
// once); every test runs on it, so none makes a dispatcher of its own on another thread.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
[assembly: AvaloniaTestFramework]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BradaLin.Tests;

// The window's own App, on Avalonia's headless platform.
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
