namespace BradaLin.Core;

/// <summary>
/// One Values per page, kept for the whole session so a page shows what was set when the user
/// comes back. Fields named as shared hold one value across every page.
/// </summary>
public sealed class ValueStore(List<string>? shared)
{
    private readonly HashSet<string> _shared = [.. shared ?? []];
    private readonly Dictionary<string, string> _common = [];
    private readonly Dictionary<string, Values> _pages = [];

    public static string KeyOf(Page page) => page.Section?.Id + "/" + page.Id;

    public Values Of(Page page)
    {
        if (_pages.TryGetValue(KeyOf(page), out Values? values))
        {
            return values;
        }
        values = new Values(page);
        values.Changed += id =>
        {
            if (_shared.Contains(id))
            {
                _common[id] = values.Get(id);
            }
        };
        return _pages[KeyOf(page)] = values;
    }

    // A shared value set on another page is brought in when this page is shown.
    public void Open(Page page)
    {
        Values values = Of(page);
        foreach ((string id, string value) in _common.ToList())
        {
            values.Take(id, value);
        }
    }
}
