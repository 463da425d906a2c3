using Avalonia.Media;

namespace BradaLin.Core;

/// <summary>
/// The look of one piece of log text: a palette key, or a colour of its own when the output named
/// one outright.
/// </summary>
public sealed record Hue(string Key, Color? Own, bool Bold, bool Underline);
