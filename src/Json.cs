using System.Text;
using System.Text.Json;

namespace Kurator;

/// <summary>Writes and reads the JSON the program stores.</summary>
public static class Json
{
    /// <summary>Compact output with the default encoder.</summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
    };

    /// <summary>
    /// Writes a finite number as a number. A null or non-finite one is written as null,
    /// because a non-finite double cannot be written as a JSON number.
    /// </summary>
    public static void WriteNumber(Utf8JsonWriter w, string key, double? value)
    {
        // A finite value, e.g. 1.5, is written as 1.5.
        if (value is { } v && double.IsFinite(v))
        {
            w.WriteNumber(key, v);
            return;
        }
        w.WriteNull(key);
    }

    public static void WriteNumber(Utf8JsonWriter w, string key, int? value)
    {
        if (value is { } v)
            w.WriteNumber(key, v);
        else
            w.WriteNull(key);
    }

    // ---- reading ----------------------------------------------------------
    // Each reader answers only for a value of the expected kind; anything else, or a key that
    // is absent, gives false or null. Whole numbers written as doubles are accepted where they
    // fit.
    public static bool TryString(JsonElement e, string key, out string value)
    {
        // On failure the output is "", never null. A JSON null counts as absent and gives false.
        value = "";
        if (e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String)
        {
            value = v.GetString() ?? "";
            return true;
        }
        return false;
    }

    public static bool TryBool(JsonElement e, string key, out bool value)
    {
        value = false;
        if (e.TryGetProperty(key, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            value = v.GetBoolean();
            return true;
        }
        return false;
    }

    public static bool TryDouble(JsonElement e, string key, out double value)
    {
        value = 0;
        return e.TryGetProperty(key, out var v)
            && v.ValueKind == JsonValueKind.Number
            && v.TryGetDouble(out value);
    }

    public static bool TryLong(JsonElement e, string key, out long value)
    {
        value = 0;
        if (!e.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.Number)
            return false;
        if (v.TryGetInt64(out value))
            return true;
        // Accepts a whole number written with a fraction or exponent: 1e3 or 1000.0 gives 1000.
        // The 9.2e18 bound keeps the cast below long.MaxValue (about 9.22e18), and 2.5 gives
        // false.
        if (!v.TryGetDouble(out var d) || Math.Floor(d) != d || Math.Abs(d) >= 9.2e18)
            return false;
        value = (long)d;
        return true;
    }

    /// <summary>An absent key or a value that is not a number gives null.</summary>
    public static double? OptDouble(JsonElement e, string key)
    {
        return e.TryGetProperty(key, out var v)
            && v.ValueKind == JsonValueKind.Number
            && v.TryGetDouble(out var d)
                ? d
                : null;
    }

    public static long? OptLong(JsonElement e, string key)
    {
        // Unlike TryLong, this takes only what TryGetInt64 reads, so 5.0 or 1e3 gives null.
        return e.TryGetProperty(key, out var v)
            && v.ValueKind == JsonValueKind.Number
            && v.TryGetInt64(out var i)
                ? i
                : null;
    }

    /// <summary>
    /// A byte count past long.MaxValue is still an exact JSON number, so it is read as an
    /// unsigned value rather than folded to null.
    /// </summary>
    public static ulong? OptULong(JsonElement e, string key)
    {
        return e.TryGetProperty(key, out var v)
            && v.ValueKind == JsonValueKind.Number
            && v.TryGetUInt64(out var u)
                ? u
                : null;
    }

    public static int? OptInt(JsonElement e, string key)
    {
        if (!e.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.Number)
            return null;
        if (v.TryGetInt32(out var i))
            return i;
        // As in TryLong, 42.0 gives 42. The bound keeps the cast inside int range, and 42.5 gives
        // null.
        return v.TryGetDouble(out var d)
            && Math.Floor(d) == d
            && Math.Abs(d) < 2147483647
                ? (int)d
                : null;
    }

    public static bool? OptBool(JsonElement e, string key)
    {
        return e.TryGetProperty(key, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean()
            : null;
    }

    /// <summary>A string as a quoted JSON literal.</summary>
    public static string Quote(string text)
    {
        // ScriptSafe escapes U+2028 and U+2029, so the literal can sit inside a script.
        return ScriptSafe(JsonSerializer.Serialize(text, Options));
    }

    /// <summary>Escapes U+2028 and U+2029 so the text can sit inside a script.</summary>
    public static string ScriptSafe(string json) =>
        json.Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029");

    /// <summary>Writes through a Utf8JsonWriter and returns the bytes.</summary>
    public static byte[] ToBytes(Action<Utf8JsonWriter> body, bool indented = false)
    {
        using var stream = new MemoryStream();
        // The writer is disposed before ToArray because disposing flushes it. Bytes still buffered
        // would otherwise be missing from the result.
        using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = indented }))
            body(w);
        return stream.ToArray();
    }

    public static string ToText(Action<Utf8JsonWriter> body, bool indented = false) =>
        Encoding.UTF8.GetString(ToBytes(body, indented));

    /// <summary>
    /// Copies a value through unchanged — numbers, strings, escapes — rewriting every object's
    /// keys in sorted order. Unknown keys survive.
    /// </summary>
    public static void WriteSorted(Utf8JsonWriter w, JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                w.WriteStartObject();
                // Ordinal order compares UTF-16 code units, so the order is the same under every
                // culture. OrderBy is stable, so duplicate keys are all kept in their original
                // order.
                foreach (var p in e.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    w.WritePropertyName(p.Name);
                    WriteSorted(w, p.Value);
                }
                w.WriteEndObject();
                break;
            case JsonValueKind.Array:
                w.WriteStartArray();
                foreach (var item in e.EnumerateArray())
                    WriteSorted(w, item);
                w.WriteEndArray();
                break;
            default:
                // Primitives keep their raw text, e.g. 1.50 stays 1.50.
                e.WriteTo(w);
                break;
        }
    }
}
