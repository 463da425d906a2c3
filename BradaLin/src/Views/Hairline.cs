using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace BradaLin.Views;

// Hairline icons: one-color PNG masks, tinted by the TextMain brush.
// The icon *is* the PNG's alpha against a solid brush, so the theme
// repaints it without recolored rasters. A toggle shows the plain asset
// while off and its "-solid" variant while checked.
internal static class Hairline
{
    /// <summary>
    /// Cache keyed by file name, so the plain and "-solid" variants are each loaded once for the
    /// process and shared by every icon that names them.
    /// </summary>
    private static readonly Dictionary<string, Bitmap> Masks = new();

    public static Border Icon(string name, ToggleButton? toggle = null)
    {
        var icon = new Border { Width = 20, Height = 20, IsHitTestVisible = false };
        // Bound to the resource, not read once, so a theme switch recolors every icon already on
        // screen.
        icon.Bind(Border.BackgroundProperty, icon.GetResourceObservable("TextMain"));
        void Set()
        {
            // A null toggle or an unset IsChecked both count as off, giving the plain asset.
            string file = toggle?.IsChecked == true ? name + "-solid" : name;
            if (!Masks.TryGetValue(file, out var bmp))
                using (var s = AssetLoader.Open(new System.Uri(
                    "avares://BradaLin/Assets/Hairline/" + file + ".png")))
                {
                    bmp = new Bitmap(s);
                    Masks[file] = bmp;
                }
            // A fresh brush on each toggle swaps the mask; the tint stays in Background, so only
            // the shape changes.
            icon.OpacityMask = new ImageBrush(bmp) { Stretch = Stretch.Uniform };
        }
        if (toggle != null) toggle.IsCheckedChanged += (_, _) => Set();
        Set();
        return icon;
    }
}
