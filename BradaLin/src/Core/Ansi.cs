using System.Text;
using Avalonia.Media;

namespace BradaLin.Core;

/// <summary>
/// Reads the SGR colour codes of terminal output. Colour, bold and underline carry over from one
/// line to the next until a reset code or Reset(); text with no colour set is painted by the
/// line's tone.
/// </summary>
public class Ansi
{
    private string? _key;
    private Color? _own;
    private bool _bold;
    private bool _underline;

    public List<(string, Hue)> Read(string line, out string plain)
    {
        List<(string, Hue)> parts = new();
        StringBuilder all = new();
        List<(string Text, string? Key, Color? Own, bool Bold, bool Underline)> pieces = new();
        StringBuilder piece = new();
        int i = 0;
        while (i < line.Length)
        {
            if (line[i] == '\x1b' && i + 1 < line.Length && line[i + 1] == '[')
            {
                // A control sequence runs to its final letter; only "m" (SGR) changes the look,
                // the others (cursor moves, erases) are dropped.
                int end = i + 2;
                while (end < line.Length && !(line[end] >= '@' && line[end] <= '~'))
                    end++;
                if (end >= line.Length)
                    break;
                if (line[end] == 'm')
                {
                    Flush();
                    Apply(line.Substring(i + 2, end - i - 2));
                }
                i = end + 1;
                continue;
            }
            piece.Append(line[i]);
            all.Append(line[i]);
            i++;
        }
        Flush();

        plain = all.ToString();
        string tone = LogTones.Key(LogTones.Of(plain));
        foreach (var (text, key, own, bold, underline) in pieces)
            parts.Add((text, new Hue(key ?? tone, own, bold, underline)));
        return parts;

        void Flush()
        {
            if (piece.Length == 0) return;
            pieces.Add((piece.ToString(), _key, _own, _bold, _underline));
            piece.Clear();
        }
    }

    public void Reset()
    {
        _key = null;
        _own = null;
        _bold = false;
        _underline = false;
    }

    public static IBrush Brush(Hue hue) =>
        hue.Own is { } own ? new SolidColorBrush(own) : App.Ink(hue.Key);

    private void Apply(string codes)
    {
        string[] list = codes.Split(';');
        for (int i = 0; i < list.Length; i++)
        {
            // An empty code, as in "ESC[m", is a reset.
            int code = list[i].Length == 0 ? 0 : int.TryParse(list[i], out int n) ? n : -1;
            switch (code)
            {
                case 0: Reset(); break;
                case 1: _bold = true; break;
                case 4: _underline = true; break;
                case 22: _bold = false; break;
                case 24: _underline = false; break;
                case 39: _key = null; _own = null; break;
                case >= 30 and <= 37: Palette(code - 30); break;
                case >= 90 and <= 97: Palette(code - 90 + 8); break;
                case 38:
                    if (i + 2 < list.Length && list[i + 1] == "5" && int.TryParse(list[i + 2], out int index))
                    {
                        Indexed(index);
                        i += 2;
                    }
                    else if (i + 4 < list.Length && list[i + 1] == "2"
                        && byte.TryParse(list[i + 2], out byte r) && byte.TryParse(list[i + 3], out byte g)
                        && byte.TryParse(list[i + 4], out byte b))
                    {
                        _key = null;
                        _own = Color.FromRgb(r, g, b);
                        i += 4;
                    }
                    break;
                case 48:
                    // Background colours are not painted; their arguments are skipped.
                    if (i + 1 < list.Length) i += list[i + 1] == "5" ? 2 : list[i + 1] == "2" ? 4 : 0;
                    break;
            }
        }
    }

    private void Palette(int index)
    {
        _key = "Ansi" + index;
        _own = null;
    }

    // 0-15 are the theme's palette, 16-231 the 6x6x6 cube, 232-255 the grey ramp.
    private void Indexed(int index)
    {
        if (index < 0 || index > 255) return;
        if (index < 16)
        {
            Palette(index);
            return;
        }
        _key = null;
        if (index < 232)
        {
            int cube = index - 16;
            _own = Color.FromRgb(Level(cube / 36), Level(cube / 6 % 6), Level(cube % 6));
        }
        else
        {
            byte grey = (byte)(8 + (index - 232) * 10);
            _own = Color.FromRgb(grey, grey, grey);
        }

        static byte Level(int step) => (byte)(step == 0 ? 0 : 55 + step * 40);
    }
}
