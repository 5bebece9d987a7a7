using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

// Helpers for reading fields out of server responses.
internal static class Json
{
    // The string behind a property, or null when the element is not an object, the property is
    // missing, or its value is not a string.
    public static string Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    // The items of an array property as a list, or an empty list when the element is not an object,
    // the property is missing, or its value is not an array.
    public static IEnumerable<JsonElement> Items(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().ToList() : new List<JsonElement>();
}
