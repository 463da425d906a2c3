using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Path = Avalonia.Controls.Shapes.Path;

namespace BradaLin.Core;

/// <summary>
/// The window's line glyphs by name, and brand marks from the program's assets.
/// </summary>
public static class Icons
{
    // The glyph art is not drawn yet: every known name holds the same empty 16x16 box, so a sign
    // keeps its place and size until its shape arrives.
    private const string Blank = "M0,0 M16,16";

    private static readonly HashSet<string> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        // window frame and cards
        "sun", "undo-2", "folder", "folder-open", "file-text", "copy", "eraser", "maximize-2", "minimize-2",
        "list", "play", "x", "square", "star", "chevron-down", "pin", "file-down", "archive", "external-link",
        "trash-2",
        // nodes and pages of the page pack
        "activity", "disc", "download", "key", "monitor", "package", "search", "settings", "user", "windows",
    };

    private static readonly Dictionary<string, Bitmap?> Marks = new();

    public static Geometry? Glyph(string name) =>
        Known.Contains(name) ? Geometry.Parse(Blank) : null;

    public static Path Sign(string name)
    {
        Path sign = new() { Data = Glyph(name) };
        sign.Classes.Add("icon");
        return sign;
    }

    /// <summary>The brand mark named so, <paramref name="size"/> high; null when the program has none.</summary>
    public static Control? Brand(string name, double size)
    {
        if (name.Length == 0) return null;
        if (!Marks.TryGetValue(name, out Bitmap? bitmap))
        {
            Uri uri = new("avares://BradaLin/Assets/brand/" + name + ".png");
            if (AssetLoader.Exists(uri))
                using (Stream stream = AssetLoader.Open(uri))
                    bitmap = new Bitmap(stream);
            Marks[name] = bitmap;
        }
        return bitmap == null ? null : new Image { Source = bitmap, Height = size, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
    }
}
