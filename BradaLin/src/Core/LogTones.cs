namespace BradaLin.Core;

/// <summary>
/// The tone of a plain log line, read from its shape, and the palette key that paints it.
/// </summary>
public static class LogTones
{
    public enum Tone { Plain, Gui, Good, Bad, Warn, Head }

    public static Tone Of(string line)
    {
        string text = line.TrimStart();
        if (text.StartsWith("[ERR") || text.StartsWith("[GUI ERR") || text.StartsWith("Traceback")
            || text.Contains("FAILED"))
            return Tone.Bad;
        if (text.StartsWith("[GUI"))
            return Tone.Gui;
        if (text.StartsWith("===== OK") || text.StartsWith("[OK]"))
            return Tone.Good;
        if (text.StartsWith("[WARN") || text.Contains("STOPPED"))
            return Tone.Warn;
        if (text.StartsWith("===== "))
            return Tone.Head;
        return Tone.Plain;
    }

    public static string Key(Tone tone) => tone switch
    {
        Tone.Gui => "LogGui",
        Tone.Good => "LogGood",
        Tone.Bad => "LogBad",
        Tone.Warn => "LogWarn",
        Tone.Head => "LogHead",
        _ => "LogPlain",
    };
}
