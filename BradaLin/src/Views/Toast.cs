using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;

namespace BradaLin.Views;

/// <summary>A short note over the bottom of the window that goes away by itself.</summary>
public static class Toast
{
    public static void Show(Window owner, string text)
    {
        if (OverlayLayer.GetOverlayLayer(owner) is not { } layer) return;
        var note = Ui.Ink(Ui.Ink(new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14, 8),
            IsHitTestVisible = false,
            Child = Ui.Ink(new TextBlock { Text = text }, TextBlock.ForegroundProperty, "TextMain"),
        }, Border.BackgroundProperty, "PanelBg"), Border.BorderBrushProperty, "BorderSoft");
        layer.Children.Add(note);
        note.Measure(Size.Infinity);
        Canvas.SetLeft(note, Math.Max(0, (layer.Bounds.Width - note.DesiredSize.Width) / 2));
        Canvas.SetTop(note, Math.Max(0, layer.Bounds.Height - note.DesiredSize.Height - 56));
        DispatcherTimer.RunOnce(() => layer.Children.Remove(note), TimeSpan.FromSeconds(2));
    }
}
