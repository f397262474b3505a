using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace TorroZo;

/// <summary>
/// Newtonsoft contract resolver used by the input formatter: camelCase names, as responses are written.
/// </summary>
public class TorroZoJsonResolver : CamelCasePropertyNamesContractResolver
{
}

/// <summary>
/// Newtonsoft converter that reads and writes a <see cref="DbObjectId"/> as a JSON string.
/// </summary>
public class DbObjectIdJsonConverter : Newtonsoft.Json.JsonConverter<DbObjectId>
{
    public override DbObjectId ReadJson(JsonReader reader, Type objectType, DbObjectId existingValue,
        bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer)
    {
        return reader.Value is string text ? new DbObjectId(text) : default;
    }

    public override void WriteJson(JsonWriter writer, DbObjectId value, Newtonsoft.Json.JsonSerializer serializer)
    {
        writer.WriteValue(value.ToString());
    }
}

/// <summary>
/// Newtonsoft converter that reads and writes a nullable <see cref="DbObjectId"/>; null stays null.
/// </summary>
public class NullableDbObjectIdJsonConverter : Newtonsoft.Json.JsonConverter<DbObjectId?>
{
    public override DbObjectId? ReadJson(JsonReader reader, Type objectType, DbObjectId? existingValue,
        bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer)
    {
        return reader.Value is string text ? new DbObjectId(text) : null;
    }

    public override void WriteJson(JsonWriter writer, DbObjectId? value, Newtonsoft.Json.JsonSerializer serializer)
    {
        if (value == null)
            writer.WriteNull();
        else
            writer.WriteValue(value.Value.ToString());
    }
}

/// <summary>
/// System.Text.Json converter that reads and writes a <see cref="DbObjectId"/> as a JSON string.
/// </summary>
public class DbObjectIdSystemTextJsonConverter : System.Text.Json.Serialization.JsonConverter<DbObjectId>
{
    public override DbObjectId Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert,
        System.Text.Json.JsonSerializerOptions options)
    {
        return reader.GetString() is { } text ? new DbObjectId(text) : default;
    }

    public override void Write(System.Text.Json.Utf8JsonWriter writer, DbObjectId value,
        System.Text.Json.JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString());
    }
}

/// <summary>
/// System.Text.Json converter that reads and writes a nullable <see cref="DbObjectId"/>; null stays null.
/// </summary>
public class NullableDbObjectIdSystemTextJsonConverter : System.Text.Json.Serialization.JsonConverter<DbObjectId?>
{
    public override DbObjectId? Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert,
        System.Text.Json.JsonSerializerOptions options)
    {
        return reader.GetString() is { } text ? new DbObjectId(text) : null;
    }

    public override void Write(System.Text.Json.Utf8JsonWriter writer, DbObjectId? value,
        System.Text.Json.JsonSerializerOptions options)
    {
        if (value == null)
            writer.WriteNullValue();
        else
            writer.WriteStringValue(value.Value.ToString());
    }
}
