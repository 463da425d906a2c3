using System.Text.Json;

namespace BradaLin.Core;

/// <summary>
/// A preset sets fields (Values), adds or takes away keys of a list (Toggle) and sets fields that
/// have no control of their own (Pick). One that sets or toggles stays lit while all of it holds.
/// </summary>
public static class Presets
{
    public static bool HasState(Preset preset) => preset.Values.Count > 0 || preset.Toggle.Count > 0;

    public static IEnumerable<string> Watched(Preset preset) =>
        preset.Values.Keys.Concat(preset.Toggle.Keys).Concat(preset.Pick.Keys).Distinct();

    public static bool IsActive(Preset preset, Values values) =>
        preset.Values.All(pair => Same(values, pair.Key, Keys(pair.Value)))
        && preset.Toggle.All(pair => Keys(pair.Value).All(Picked(values, pair.Key).Contains))
        && preset.Pick.All(pair => values.Get(pair.Key) == pair.Value);

    public static void Press(Preset preset, Values values, Func<Field, IEnumerable<Option>> listOf)
    {
        foreach ((Field field, string value) in Wanted(preset, values, listOf))
        {
            values.Set(field, value);
        }
    }

    // A list that depends on a field the preset sets is asked again after the press; the keys
    // the preset wants in it are kept here until it arrives.
    public static Dictionary<string, List<string>> Carried(Preset preset, Values values, List<Field> fields, Func<Field, IEnumerable<Option>> listOf)
    {
        HashSet<string> moved = [.. Watched(preset)];
        Dictionary<string, string> wanted = Wanted(preset, values, listOf).ToDictionary(one => one.Field.Id, one => one.Value);
        return fields.Where(field => field.Dynamic && field.DependsOn.Any(moved.Contains) && wanted.ContainsKey(field.Id))
            .ToDictionary(field => field.Id, field => wanted[field.Id].Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList());
    }

    // Only the carried keys the new list offers are kept, in the list's order.
    public static void Land(Values values, Field field, List<string> carried, List<Option> options) =>
        values.Set(field, string.Join('\n', options.Where(option => !option.Header && carried.Contains(option.Key)).Select(option => option.Key)));

    private static IEnumerable<(Field Field, string Value)> Wanted(Preset preset, Values values, Func<Field, IEnumerable<Option>> listOf)
    {
        foreach ((string id, JsonElement value) in preset.Values)
        {
            if (values.Find(id) is { } field)
            {
                yield return (field, string.Join('\n', Keys(value)));
            }
        }
        foreach ((string id, JsonElement value) in preset.Toggle)
        {
            if (values.Find(id) is not { } field)
            {
                continue;
            }
            HashSet<string> set = values.Picked(field);
            string[] keys = Keys(value);
            if (keys.All(set.Contains))
            {
                set.ExceptWith(keys);
            }
            else
            {
                set.UnionWith(keys);
            }
            // List order first, keys the list lacks after them.
            List<string> order = [.. listOf(field).Select(option => option.Key)];
            yield return (field, string.Join('\n', order.Where(set.Contains).Concat(set.Except(order))));
        }
        foreach ((string id, string value) in preset.Pick)
        {
            if (values.Find(id) is { } field)
            {
                yield return (field, value);
            }
        }
    }

    private static string[] Keys(JsonElement value) =>
        value.ValueKind == JsonValueKind.Array ? [.. value.EnumerateArray().Select(FieldKinds.Text)] : [FieldKinds.Text(value)];

    private static HashSet<string> Picked(Values values, string id) => [.. values.Get(id).Split('\n', StringSplitOptions.RemoveEmptyEntries)];

    // A list holds when it has the same keys in any order.
    private static bool Same(Values values, string id, string[] keys) =>
        keys.Length > 1 || values.Find(id)?.Kind == "checkboxes" ? Picked(values, id).SetEquals(keys) : values.Get(id) == keys[0];
}
