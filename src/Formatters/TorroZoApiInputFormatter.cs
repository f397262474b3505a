using System.Reflection;
using Microsoft.AspNetCore.Mvc.Formatters;
using Newtonsoft.Json;

namespace TorroZo.Common.AspNetCore.Formatters;

/// <summary>
/// Input formatter that reads the whole request body as text and deserializes it with
/// Newtonsoft.Json into the bound model type.
/// </summary>
public class TorroZoApiInputFormatter:IInputFormatter
{
    public bool CanRead(InputFormatterContext context)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));
        var contentType = context.HttpContext.Request.ContentType;
        // A request with no Content-Type is also accepted, but the match is exact, so
        // "application/json; charset=utf-8" is not read by this formatter.
        return contentType.IsNullOrEmpty() || contentType == "application/json";
    }

    public async Task<InputFormatterResult> ReadAsync(InputFormatterContext context)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));

        var request = context.HttpContext.Request;

        // Handle empty body
        if (request.ContentLength == 0)
        {
            // An empty body yields a default value for value types (0 for int) and null for
            // reference types, so binding still succeeds.
            return await InputFormatterResult.SuccessAsync(
                context.ModelType.GetTypeInfo().IsValueType
                    ? Activator.CreateInstance(context.ModelType)
                    : null
            );
        }

        // The body is read with the reader's own encoding detection.
        using var reader = new StreamReader(request.Body);
        var body = await reader.ReadToEndAsync();

        var settings = new JsonSerializerSettings
        {
            ContractResolver = new TorroZoJsonResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            Converters = { new DbObjectIdJsonConverter(), new NullableDbObjectIdJsonConverter() }
        };
        // Null JSON values are ignored and unknown members are skipped, so extra fields never fail
        // binding; a body that is not JSON or does not fit the model type fails it.
        object? model;
        try
        {
            model = JsonConvert.DeserializeObject(body, context.ModelType, settings);
        }
        catch (JsonException ex)
        {
            context.ModelState.TryAddModelError(context.ModelName, ex, context.Metadata);
            return await InputFormatterResult.FailureAsync();
        }
        return await InputFormatterResult.SuccessAsync(model);
    }
}
