using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using BradaLin.Core;

namespace BradaLin;

public partial class App : Application
{
    public static ThemeVariant CodeDark { get; } = new ThemeVariant("CodeDark", ThemeVariant.Dark);
    public static ThemeVariant Vault { get; } = new ThemeVariant("Vault", ThemeVariant.Dark);

    private const string UiFont = "fonts:Inter#Inter, $Default";
    private const string GridFont = "fonts:JetBrainsMono#JetBrains Mono, Cascadia Mono, Consolas, DejaVu Sans Mono, monospace, $Default";

    static App()
    {
        // A Path with the class "icon" draws the glyph its Tag names, once it has a Tag or reaches
        // the tree; a glyph given in code is left alone.
        Control.TagProperty.Changed.AddClassHandler<Path>((path, _) => Draw(path));
        Control.LoadedEvent.AddClassHandler<Path>((path, _) => Draw(path));
    }

    private static void Draw(Path path)
    {
        if (path.Data == null && path.Tag is string name && path.Classes.Contains("icon"))
            path.Data = Icons.Glyph(name);
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        SetFonts("", "");
        SetSizes(0, 10.5);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }

    public static ThemeVariant Variant(string look) => look switch
    {
        "light" => ThemeVariant.Light,
        "dark" => ThemeVariant.Dark,
        "vault" => Vault,
        _ => CodeDark,
    };

    /// <summary>The brush a key names in the look now in force.</summary>
    public static IBrush Ink(string key)
    {
        Application? app = Current;
        if (app != null && app.TryGetResource(key, app.ActualThemeVariant, out object? value) && value is IBrush brush)
            return brush;
        return Brushes.Gray;
    }

    public static double SizeOf(string key, double fallback)
    {
        Application? app = Current;
        if (app != null && app.TryGetResource(key, app.ActualThemeVariant, out object? value) && value is double size)
            return size;
        return fallback;
    }

    /// <summary>Window and terminal fonts; an empty name means the program's own JetBrains Mono.</summary>
    public static void SetFonts(string uiFont, string logFont)
    {
        if (Current is not { } app) return;
        app.Resources["FontUi"] = Family(uiFont.Length > 0 ? uiFont : "JetBrains Mono");
        app.Resources["FontGrid"] = Family(logFont.Length > 0 ? logFont : "JetBrains Mono");
    }

    public static void SetSizes(double uiShift, double logSize)
    {
        if (Current is not { } app) return;
        app.Resources["FontBase"] = 13 + uiShift;
        app.Resources["FontCard"] = 11.5 + uiShift;
        app.Resources["FontLog"] = logSize;
    }

    /// <summary>A family by its name; the two fonts the program carries come from its own files.</summary>
    public static FontFamily Family(string name) => name switch
    {
        "Inter" => new FontFamily(UiFont),
        "JetBrains Mono" => new FontFamily(GridFont),
        _ => new FontFamily(name),
    };
}
