using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(BradaLin.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BradaLin.Tests;

// The window's own App, on Avalonia's headless platform.
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
