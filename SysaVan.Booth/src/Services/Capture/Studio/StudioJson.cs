using System.Text.Json;

namespace SysaVan.Booth.Services.Capture.Studio;

/// <summary>
/// Defensive reads over JsonElement: a missing property counts as absent, a wrong type counts as
/// wrong, and nothing is thrown for either. Predicates answer false for a wrong type, getters an
/// explicit nothing.
/// </summary>
internal static class StudioJson
{
    /// <summary>The rendering of a property name that can't be read.</summary>
    private const string UnreadableName = "\uFFFD";

    public static bool IsRecord(JsonElement value) => value.ValueKind == JsonValueKind.Object;

    /// <summary>Absent or an explicit null — a key that doesn't exist and one with a null value are
    /// the same thing here.</summary>
    public static bool IsAbsent(JsonElement value) =>
        value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null;

    /// <summary>
    /// A non-object record, including an absent one, answers undefined, so lookups can be chained
    /// without checking each level.
    /// </summary>
    public static JsonElement Get(JsonElement record, string key)
    {
        if (record.ValueKind != JsonValueKind.Object)
        {
            return default; // undefined
        }

        // When the direct lookup throws, the properties are walked instead and the last one whose
        // name matches is the answer.
        try
        {
            // On the normal path TryGetProperty picks the match itself; only the fallback below
            // guarantees the last duplicate wins.
            return record.TryGetProperty(key, out var found) ? found : default;
        }
        catch (InvalidOperationException)
        {
            var fallback = default(JsonElement);
            // Every property is visited rather than stopping at the first match, so a later
            // duplicate key overrides an earlier one.
            foreach (var property in record.EnumerateObject())
            {
                // An unreadable name becomes the replacement character and can only match a key
                // that is exactly that character.
                if (string.Equals(NameOf(property), key, StringComparison.Ordinal))
                {
                    fallback = property.Value;
                }
            }

            return fallback;
        }
    }

    public static string? AsString(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        // A string that can't be read answers nothing rather than throwing.
        try
        {
            // A string that can't be decoded is reported the same as a wrong type, so callers see
            // one "not a string" case.
            return value.GetString();
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Ordinal and case-sensitive: "Print" does not match "print".
    /// </summary>
    public static bool IsText(JsonElement value, string text) => string.Equals(AsString(value), text, StringComparison.Ordinal);

    public static bool IsOneOf(IReadOnlyList<string> list, JsonElement value)
    {
        var text = AsString(value);
        // A non-string value is never in the list, even when the list holds its textual form.
        return text != null && list.Contains(text, StringComparer.Ordinal);
    }

    public static bool IsBoolean(JsonElement value) => value.ValueKind is JsonValueKind.True or JsonValueKind.False;

    public static bool IsFiniteNumber(JsonElement value, out double number)
    {
        number = 0;
        // Only numbers that fit a finite double count; anything that overflows to infinity is
        // rejected rather than clamped.
        return value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out number) && double.IsFinite(number);
    }

    public static bool IsWholeNumber(JsonElement value, out double number) =>
        IsFiniteNumber(value, out number) && Math.Floor(number) == number;

    public static bool IsNumber(JsonElement value, double number) =>
        IsFiniteNumber(value, out var actual) && actual == number;

    /// <summary>A short, non-blank string.</summary>
    public static bool IsShortString(JsonElement value, int max)
    {
        var text = AsString(value);
        // The length is in UTF-16 units, so a character outside the basic plane uses two of max.
        return text != null && !IsBlank(text) && text.Length <= max;
    }

    /// <summary>True when every character is whitespace in the JavaScript sense.</summary>
    public static bool IsBlank(string text)
    {
        foreach (var c in text)
        {
            if (!IsJsWhiteSpace(c))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>An object's keys in document order, each name once (first occurrence wins). A name
    /// that can't be read is listed as <see cref="UnreadableName"/>.</summary>
    public static List<string> Keys(JsonElement record)
    {
        var keys = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var property in record.EnumerateObject())
        {
            var name = NameOf(property);
            // Duplicate names keep the position of their first occurrence, even though Get answers
            // the last value.
            if (seen.Add(name))
            {
                keys.Add(name);
            }
        }

        return keys;
    }

    /// <summary>A property's name, or <see cref="UnreadableName"/> when it can't be read.</summary>
    private static string NameOf(JsonProperty property)
    {
        try
        {
            return property.Name;
        }
        catch (InvalidOperationException)
        {
            return UnreadableName;
        }
    }

    /// <summary>Diagnostic paths: keys join with ".", indexes go in brackets.</summary>
    public static string ChildPath(string path, string key) => path.Length == 0 ? key : path + "." + key;

    /// <summary>
    /// Index paths append straight to the parent: "elements" with 3 gives "elements[3]".
    /// </summary>
    public static string ChildPath(string path, int index) => $"{path}[{index}]";

    /// <summary>Whitespace as JavaScript's String.trim sees it: NEL is not whitespace there, BOM is;
    /// everything else follows Char.IsWhiteSpace.</summary>
    private static bool IsJsWhiteSpace(char c) => c switch
    {
        '\u0085' => false,
        '\uFEFF' => true,
        _ => char.IsWhiteSpace(c)
    };
}
