using Avalonia;
using Avalonia.Controls;

namespace BradaLin.Views;

public static class Ui
{
    /// <summary>
    /// Binds a resource to a property, so a theme switch repaints it; returns the target so calls
    /// nest.
    /// </summary>
    public static T Ink<T>(T target, AvaloniaProperty property, string key) where T : Control
    {
        target.Bind(property, target.GetResourceObservable(key));
        return target;
    }
}
