using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using BradaLin.Core;
using BradaLin.Views;

namespace BradaLin.Tests;

// The window's looks: the ANSI reader, line tones, the looks' palettes, brand marks, the pixel grid
// and the prompt dialog.
public class LookTests
{
    private static Color ColourOf(string key) => ((ISolidColorBrush)App.Ink(key)).Color;

    [Fact]
    public void AnsiColoursCarryAcrossLinesUntilAReset()
    {
        var ansi = new Ansi();
        var first = ansi.Read("\x1b[31mred \x1b[1;4mloud\x1b[K", out string plain);
        Assert.Equal("red loud", plain);
        Assert.Equal(("red ", new Hue("Ansi1", null, false, false)), first[0]);
        Assert.Equal(("loud", new Hue("Ansi1", null, true, true)), first[1]);

        // The colour, bold and underline are still on for the next line.
        var second = ansi.Read("still", out _);
        Assert.Equal(new Hue("Ansi1", null, true, true), second[0].Item2);

        // 39 drops only the colour; the line's tone takes over the uncoloured text.
        var third = ansi.Read("\x1b[39m[ERR] broke\x1b[0m done", out plain);
        Assert.Equal("[ERR] broke done", plain);
        Assert.Equal(new Hue("LogBad", null, true, true), third[0].Item2);
        Assert.Equal(new Hue("LogBad", null, false, false), third[1].Item2);

        ansi.Read("\x1b[96mbright", out _);
        ansi.Reset();
        Assert.Equal(new Hue("LogPlain", null, false, false), ansi.Read("plain", out _)[0].Item2);
    }

    [Fact]
    public void AnsiReadsThe256PaletteAndTrueColour()
    {
        var ansi = new Ansi();
        var parts = ansi.Read("\x1b[38;5;9ma\x1b[38;5;196mb\x1b[38;5;244mc\x1b[38;2;10;20;30md\x1b[48;5;1;92me", out string plain);
        Assert.Equal("abcde", plain);
        Assert.Equal("Ansi9", parts[0].Item2.Key);
        Assert.Equal(Color.FromRgb(255, 0, 0), parts[1].Item2.Own);
        Assert.Equal(Color.FromRgb(128, 128, 128), parts[2].Item2.Own);
        Assert.Equal(Color.FromRgb(10, 20, 30), parts[3].Item2.Own);
        // A background code's arguments are skipped, the foreground after it still counts.
        Assert.Equal(new Hue("Ansi10", null, false, false), parts[4].Item2);
        Assert.Equal(Color.FromRgb(10, 20, 30), ((ISolidColorBrush)Ansi.Brush(parts[3].Item2)).Color);
    }

    [Theory]
    [InlineData("[GUI ERROR] boom", "LogBad")]
    [InlineData("[GUI] hidden fields", "LogGui")]
    [InlineData("===== OK in 3 s", "LogGood")]
    [InlineData("===== STOPPED", "LogWarn")]
    [InlineData("===== apps_install", "LogHead")]
    [InlineData("just text", "LogPlain")]
    public void LineTonesFollowTheLineShape(string line, string key)
    {
        Assert.Equal(key, LogTones.Key(LogTones.Of(line)));
    }

    [AvaloniaFact]
    public void CodeDarkAndVaultKeepTheDarkTerminalPalette()
    {
        var app = Application.Current!;
        try
        {
            app.RequestedThemeVariant = App.Variant("dark");
            Color dark = ColourOf("Ansi1");
            foreach (string look in new[] { "codedark", "vault" })
            {
                app.RequestedThemeVariant = App.Variant(look);
                Assert.Equal(dark, ColourOf("Ansi1"));
            }
        }
        finally
        {
            app.RequestedThemeVariant = App.Variant("codedark");
        }
    }

    [AvaloniaFact]
    public void BrandMarksComeOnlyFromTheProgramsAssets()
    {
        Assert.IsType<Image>(Icons.Brand("Briterel_Logo_Dark_1600", 16));
        Assert.Null(Icons.Brand("windows", 16));
        Assert.Null(Icons.Brand("", 16));
    }

    [AvaloniaFact]
    public void PixelGridPutsBoxesOnWholePixels()
    {
        try
        {
            PixelGrid.Apply(1.5);
            var box = new TextBox { Height = 23, Padding = new Thickness(8.2, 0) };
            PixelGrid.Field(box);
            // 23 px at 150 % are 34.5 device pixels: the even 34 gives 22.67.
            Assert.Equal(34, box.Height * 1.5, 6);
            Assert.Equal(8, box.Padding.Left, 6);

            var inner = new Border { Margin = new Thickness(0.1, 2, 0, 0) };
            var root = new Border { Child = inner };
            PixelGrid.Adopt(root);
            Assert.Equal(0, inner.Margin.Left, 6);
        }
        finally
        {
            PixelGrid.Apply(1);
        }
    }

    [AvaloniaFact]
    public void PromptDialogMasksASecretAndGivesNullWhenCancelled()
    {
        var owner = new Window();
        owner.Show();
        Task<string?> cancelled = PromptDialog.Ask(owner, new Asked("password", true, "Пароль", "Новый пароль", "Не попадает в журнал.", "ЗАДАТЬ"));
        var dialog = owner.OwnedWindows.OfType<PromptDialog>().Single();
        var box = dialog.GetLogicalDescendants().OfType<TextBox>().Single();
        Assert.Equal('•', box.PasswordChar);
        box.Text = "s3cret";
        dialog.GetLogicalDescendants().OfType<Button>().Single(button => button.Name == "PromptCancel")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.Null(cancelled.Result);
        owner.Close();
    }
}
