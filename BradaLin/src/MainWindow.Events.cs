/*
 * Window event handlers: resizing refreshes the rail, a scale change reapplies the pixel grid,
 * loading runs startup, and GUI errors are written to the output with a status note.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using BradaLin.Core;
using BradaLin.Views;
using System.Buffers;

namespace BradaLin;

public partial class MainWindow : Window
{
    static readonly string[] WindowFonts = ["JetBrains Mono", "Inter", "Segoe UI", "Segoe UI Variable Text", "Arial", "Tahoma", "Verdana", "Calibri", "Cascadia Mono", "Consolas"];
    static readonly string[] TerminalFonts = ["JetBrains Mono", "Cascadia Mono", "Cascadia Code", "Consolas", "Lucida Console", "Courier New"];

    void SizeChange(object? _, Avalonia.Controls.SizeChangedEventArgs __)
    {
        UpdateRail();
    }

    void ScaleChange(object? _, System.EventArgs __)
    {
        // RenderScaling is read on each change, so the grid follows the current display scale.
        PixelGrid.Apply(RenderScaling);
    }

    void Crash(string message)
    {
        AppendLines(["[GUI ERROR] " + message], false);
        SetStatus("Ошибка окна записана в logs.");
    }

    async void Ready(object? _, System.EventArgs __)
    {
        await StartUp();
    }

    void AddBadge(Badge? badge)
    {
        // A null badge is skipped, so MachineRow gains nothing.
        if (badge != null)
        {
            MachineRow.Children.Add(Spec(badge));
        }
    }
}
