namespace BradaLin.Core;

/// <summary>The search boxes over option lists: every typed word must appear in an option's name or key.</summary>
public static class Search
{
    public static string[] Words(string? text) =>
        [.. (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(word => word.ToLowerInvariant())];

    public static bool Matches(Option option, string[] words)
    {
        string said = (option.Label + " " + option.LabelRu + " " + option.Key).ToLowerInvariant();
        return words.All(said.Contains);
    }
}
