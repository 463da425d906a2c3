namespace BradaLin.Core;

/// <summary>
/// Dynamic option lists by key. A list kept with cache seconds expires after them; one kept
/// without lasts until it is removed or cleared.
/// </summary>
public sealed class ListMemory
{
    private readonly Dictionary<string, (List<Option> Options, string Error, double Seconds, DateTime Until)> _kept = [];

    // An expired list is still handed out: it is only dropped on page selection, so a screen in
    // use is not asked again under the user.
    public bool TryGet(string key, out (List<Option> Options, string Error) kept)
    {
        bool found = _kept.TryGetValue(key, out var entry);
        kept = (entry.Options ?? [], entry.Error ?? "");
        return found;
    }

    public void Put(string key, List<Option> options, string error, double cacheSeconds) =>
        _kept[key] = (options, error, cacheSeconds, cacheSeconds > 0 ? DateTime.UtcNow.AddSeconds(cacheSeconds) : DateTime.MaxValue);

    public bool Remove(string key) => _kept.Remove(key);

    public void Clear() => _kept.Clear();

    public bool DropExpired() => Drop(entry => DateTime.UtcNow >= entry.Until);

    // Lists with a lifetime are the ones that follow the machine's state, so a run may have
    // changed them; lists without one stay.
    public bool DropAfterRun() => Drop(entry => entry.Seconds > 0);

    private bool Drop(Func<(List<Option> Options, string Error, double Seconds, DateTime Until), bool> gone)
    {
        List<string> keys = [.. _kept.Where(pair => gone(pair.Value)).Select(pair => pair.Key)];
        foreach (string key in keys)
        {
            _kept.Remove(key);
        }
        return keys.Count > 0;
    }
}
