using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.VisualTree;

namespace BradaLin.Core;

/// <summary>
/// Keeps edges and text on whole device pixels at the window's render scaling.
/// </summary>
public static class PixelGrid
{
    private static double _scaling = 1;

    public static void Apply(double scaling)
    {
        if (scaling > 0) _scaling = scaling;
    }

    /// <summary>Rounds every margin and padding in the tree onto the pixel grid.</summary>
    public static void Adopt(Control root)
    {
        foreach (Visual visual in root.GetSelfAndVisualDescendants())
        {
            if (visual is not Control control) continue;
            control.UseLayoutRounding = true;
            Thickness margin = Round(control.Margin);
            if (margin != control.Margin) control.Margin = margin;
            if (control is TemplatedControl templated)
            {
                Thickness padding = Round(templated.Padding);
                if (padding != templated.Padding) templated.Padding = padding;
            }
            else if (control is Decorator decorator)
            {
                Thickness padding = Round(decorator.Padding);
                if (padding != decorator.Padding) decorator.Padding = padding;
            }
        }
    }

    /// <summary>
    /// A one-line box: its padding is rounded, and its height is an even number of pixels so the
    /// centred line of text starts on a whole pixel.
    /// </summary>
    public static void Field(TextBox box)
    {
        box.UseLayoutRounding = true;
        box.Padding = Round(box.Padding);
        if (!double.IsNaN(box.Height))
            box.Height = Math.Round(box.Height * _scaling / 2) * 2 / _scaling;
    }

    private static double Round(double value) => Math.Round(value * _scaling) / _scaling;

    private static Thickness Round(Thickness t) =>
        new(Round(t.Left), Round(t.Top), Round(t.Right), Round(t.Bottom));
}
