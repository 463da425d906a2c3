using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BradaLin.Core;

/// <summary>
/// The field values of one page, each kept as text: a checkbox is "true" or "false", a checkbox
/// list its keys joined with "\n". Values the user set are remembered as such, so a list's own
/// defaults never replace them.
/// </summary>
public sealed class Values(Page? page)
{
    private readonly Dictionary<string, string> _now = [];
    private readonly Dictionary<string, Field> _fields = [];
    private readonly HashSet<string> _mine = [];

    public event Action<string>? Changed;

    // A field the page has not learned reads as its default, an id without a field as the page's
    // fixed value.
    public string Get(string id) =>
        _now.TryGetValue(id, out string? value) ? value
        : _fields.TryGetValue(id, out Field? field) ? DefaultOf(field)
        : page is not null && page.Fixed.TryGetValue(id, out JsonElement fixedValue) ? Text(fixedValue)
        : "";

    public string Get(Field field) => _now.TryGetValue(field.Id, out string? value) ? value : DefaultOf(field);

    public void Set(Field field, string value)
    {
        if (Get(field) == value)
        {
            return;
        }
        Take(field.Id, value);
    }

    public bool IsOn(Field field) => Get(field) == "true";

    public HashSet<string> Picked(Field field) => [.. Keys(Get(field))];

    public Field? Find(string id) => _fields.GetValueOrDefault(id);

    public void Learn(List<Field> fields)
    {
        foreach (Field field in fields)
        {
            _fields[field.Id] = field;
            _now.TryAdd(field.Id, DefaultOf(field));
        }
    }

    // A list's defaults go in only while the user has not set the field.
    public void Offer(Field field, string value)
    {
        if (_mine.Contains(field.Id) || Get(field) == value)
        {
            return;
        }
        _now[field.Id] = value;
        Changed?.Invoke(field.Id);
    }

    public void Reset(List<Field> fields)
    {
        foreach (Field field in fields)
        {
            _mine.Remove(field.Id);
            string was = Get(field);
            _now[field.Id] = DefaultOf(field);
            if (was != _now[field.Id])
            {
                Changed?.Invoke(field.Id);
            }
        }
    }

    public string ForDoor(Node node) => Door(node, null).ToJsonString();

    public string ForDoor(Node node, string fieldId, string value) => Door(node, (fieldId, value)).ToJsonString();

    public Dictionary<string, string> ChangedOf(Node node) => Changes(node, null);

    public Dictionary<string, string> ChangedOf(Node node, string fieldId, string value) => Changes(node, (fieldId, value));

    public Field? TooFew(Node node, Func<Field, bool> inSight) =>
        node.Fields.FirstOrDefault(field => field.Kind == "checkboxes" && field.MinSelected > 0
            && inSight(field) && Picked(field).Count < field.MinSelected);

    // Sets a value by id as the user's own; ValueStore uses it for the fields every page shares.
    internal void Take(string id, string value)
    {
        _mine.Add(id);
        if (_now.TryGetValue(id, out string? was) && was == value)
        {
            return;
        }
        _now[id] = value;
        Changed?.Invoke(id);
    }

    // The page's fixed values go first and the fields over them; buttons hold no value.
    private JsonObject Door(Node node, (string Id, string Value)? over)
    {
        JsonObject json = [];
        foreach ((string id, JsonElement value) in (node.Page ?? page)?.Fixed ?? [])
        {
            json[id] = JsonNode.Parse(value.GetRawText());
        }
        foreach (Field field in Sent(node))
        {
            json[field.Id] = Typed(field.Kind, Get(field));
        }
        if (over is { } one)
        {
            json[one.Id] = Typed(Find(one.Id)?.Kind ?? "", one.Value);
        }
        return json;
    }

    private Dictionary<string, string> Changes(Node node, (string Id, string Value)? over)
    {
        Dictionary<string, string> changed = [];
        foreach (Field field in Sent(node))
        {
            if (Get(field) != DefaultOf(field))
            {
                changed[field.Id] = string.Join(", ", Keys(Get(field)));
            }
        }
        if (over is { } one)
        {
            changed[one.Id] = one.Value;
        }
        return changed;
    }

    // A node placed beside a card has no fields of its own: it works on its host's, as the card
    // shows them.
    private IEnumerable<Field> Sent(Node node) =>
        ((node.Page ?? page)?.Operations.FirstOrDefault(host => node.Beside.Length > 0 && host.Id == node.Beside)?.Fields ?? [])
            .Concat(node.Fields).Where(field => field.Kind is not ("profile_buttons" or "toggle_buttons"));

    private static JsonNode? Typed(string kind, string value) => kind switch
    {
        "checkbox" => JsonValue.Create(value == "true"),
        "checkboxes" => new JsonArray([.. Keys(value).Select(key => JsonValue.Create(key))]),
        "number" when double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) => JsonValue.Create(number),
        _ => JsonValue.Create(value),
    };

    private static string[] Keys(string value) => value.Split('\n', StringSplitOptions.RemoveEmptyEntries);

    // An array default is a list of keys; without a default, the options marked as default are
    // picked.
    private static string DefaultOf(Field field)
    {
        JsonElement given = field.DefaultInUse;
        if (given.ValueKind == JsonValueKind.Array)
        {
            return string.Join('\n', given.EnumerateArray().Select(FieldKinds.Text));
        }
        if (given.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return string.Join('\n', field.Options.Where(option => option.Default && !option.Header).Select(option => option.Key));
        }
        return FieldKinds.Text(given);
    }

    private static string Text(JsonElement value) =>
        value.ValueKind == JsonValueKind.Array ? string.Join('\n', value.EnumerateArray().Select(FieldKinds.Text)) : FieldKinds.Text(value);
}
