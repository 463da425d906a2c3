using Avalonia.Controls;

namespace BradaLin.Controls;

/// <summary>One page of terminal lines; selectable, so the log can be marked and copied.</summary>
public class LogPage : SelectableTextBlock
{
}
