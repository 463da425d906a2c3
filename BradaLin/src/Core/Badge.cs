namespace BradaLin.Core
{
    /// <summary>One fact about the machine for the badge row: short text, a warning mark and a longer tip.</summary>
    public sealed record Badge(string Text, bool Warn, string Tip);
}
