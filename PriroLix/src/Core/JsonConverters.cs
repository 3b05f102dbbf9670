/*
 * Lets a hand-edited or mistyped settings file still load. Each converter maps one JSON value onto
 * an AppSettings property and turns a value of the wrong kind into null, or drops a bad list
 * entry, instead of throwing. The scalar converters read tokens straight off the Utf8JsonReader.
 * The list converters first parse the whole value into a JsonDocument, then pick fields by exact
 * name. Each Write emits the shape its Read accepts, so a saved file reads back the same.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriroLix.Core;

// The default converter fails the whole read on a wrong-TYPED value (a number in a string
// property). These converters read a wrong-typed value as missing and keep everything else.
internal sealed class LenientInt32Converter : JsonConverter<int?> {
    public override int? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
        // Containers are skipped to their matching end token, so the reader ends on the value's final token.
        switch (reader.TokenType) {
            case JsonTokenType.Number:
                // A number that doesn't fit an int, such as 3.5 or 1e10, reads as null, so the
                // property falls back to its default.
                return reader.TryGetInt32(out int v) ? v : null;
            case JsonTokenType.StartObject:
            case JsonTokenType.StartArray:
                reader.Skip();
                return null;
            // Strings, booleans and JSON null all land here, so "80" written in quotes reads as
            // unset.
            default:
                return null;
        }
    }

    public override void Write(Utf8JsonWriter writer, int? value, JsonSerializerOptions options) {
        if (value == null) writer.WriteNullValue();
        else writer.WriteNumberValue(value.Value);
    }
}

internal sealed class LenientStringConverter : JsonConverter<string> {
    /// <summary>
    /// With HandleNull on, a JSON null reaches Read instead of being assigned directly, and falls
    /// to the default case.
    /// </summary>
    public override bool HandleNull => true;

    public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
        switch (reader.TokenType) {
            case JsonTokenType.String:
                // GetString throws InvalidOperationException on a string it cannot decode; that
                // case also reads as null.
                try { return reader.GetString(); } catch (InvalidOperationException) { return null; }
            case JsonTokenType.StartObject:
            case JsonTokenType.StartArray:
                reader.Skip();
                return null;
            default:
                return null;
        }
    }

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) {
        if (value == null) writer.WriteNullValue();
        else writer.WriteStringValue(value);
    }
}

internal sealed class LenientDeviceLimitsConverter : JsonConverter<List<DeviceLimit>> {
    public override bool HandleNull => true;

    public override List<DeviceLimit> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
        using JsonDocument doc = JsonDocument.ParseValue(ref reader);
        // ParseValue consumes the whole value, whatever its kind, and leaves the reader past it.
        // Anything but an array reads as null, the same as having no per-device limits.
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;
        List<DeviceLimit> list = new();
        foreach (JsonElement e in doc.RootElement.EnumerateArray()) {
            if (e.ValueKind != JsonValueKind.Object) continue;
            string unit = Str(e, "Unit"), name = Str(e, "Name");
            int? warn = Int(e, "Warning"), crit = Int(e, "Critical");
            // An entry needs a unit and both bars as whole numbers, so
            // {"Unit":"a","Warning":"20","Critical":10} is dropped because Warning is a string.
            // Repeated units are kept, and LimitsFor uses the first.
            if (!string.IsNullOrEmpty(unit) && warn != null && crit != null)
                list.Add(new DeviceLimit(unit, name ?? unit, warn.Value, crit.Value));
        }
        return list;
    }

    private static string Str(JsonElement e, string p) =>
        e.TryGetProperty(p, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Number kind alone is not enough: 20.5 fails TryGetInt32 and reads as null.
    /// </summary>
    private static int? Int(JsonElement e, string p) =>
        e.TryGetProperty(p, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? n : null;

    public override void Write(Utf8JsonWriter writer, List<DeviceLimit> value, JsonSerializerOptions options) {
        if (value == null) { writer.WriteNullValue(); return; }
        writer.WriteStartArray();
        foreach (DeviceLimit x in value) {
            // These property names must match the ones Str and Int look up, because TryGetProperty
            // compares names exactly.
            writer.WriteStartObject();
            writer.WriteString("Unit", x.Unit);
            writer.WriteString("Name", x.Name);
            writer.WriteNumber("Warning", x.Warning);
            writer.WriteNumber("Critical", x.Critical);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }
}

internal sealed class LenientDeviceNamesConverter : JsonConverter<List<DeviceName>> {
    public override bool HandleNull => true;

    public override List<DeviceName> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
        using JsonDocument doc = JsonDocument.ParseValue(ref reader);
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;
        List<DeviceName> list = new();
        foreach (JsonElement e in doc.RootElement.EnumerateArray()) {
            if (e.ValueKind != JsonValueKind.Object) continue;
            string unit = Str(e, "Unit"), name = Str(e, "Name");
            // Mirrors SetName: a blank name is dropped and a kept name is trimmed, so "  Mouse "
            // reads back as "Mouse".
            if (!string.IsNullOrEmpty(unit) && !string.IsNullOrWhiteSpace(name))
                list.Add(new DeviceName(unit, name.Trim()));
        }
        return list;
    }

    private static string Str(JsonElement e, string p) =>
        e.TryGetProperty(p, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public override void Write(Utf8JsonWriter writer, List<DeviceName> value, JsonSerializerOptions options) {
        if (value == null) { writer.WriteNullValue(); return; }
        writer.WriteStartArray();
        foreach (DeviceName x in value) {
            writer.WriteStartObject();
            writer.WriteString("Unit", x.Unit);
            writer.WriteString("Name", x.Name);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }
}
