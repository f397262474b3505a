namespace TorroZo.Common.ModelTransformation;

/// <summary>
/// Describes the endpoint a model is transformed for, with metadata added by the caller.
/// </summary>
public class TransformationContext
{
    private readonly Dictionary<string, object?> _metadata = new();

    private TransformationContext(string contextIdentifier, string? controllerName, string? actionName)
    {
        ContextIdentifier = contextIdentifier;
        ControllerName = controllerName;
        ActionName = actionName;
    }

    /// <summary>
    /// "METHOD:path" of the endpoint, for example "GET:/products/{productId}".
    /// </summary>
    public string ContextIdentifier { get; }

    /// <summary>
    /// The controller name without its "Controller" suffix, when known.
    /// </summary>
    public string? ControllerName { get; }

    /// <summary>
    /// The action name, when known.
    /// </summary>
    public string? ActionName { get; }

    /// <summary>
    /// Creates the context of an endpoint.
    /// </summary>
    public static TransformationContext CreateForEndpoint(string httpMethod, string resourcePath,
        string? controllerName = null, string? actionName = null)
    {
        return new TransformationContext($"{httpMethod}:{resourcePath}", controllerName, actionName);
    }

    /// <summary>
    /// Adds or replaces a metadata value.
    /// </summary>
    public void AddMetadata(string key, object? value)
    {
        _metadata[key] = value;
    }

    /// <summary>
    /// Gets a metadata value; default when the key is missing or holds another type.
    /// </summary>
    public T? GetMetadata<T>(string key)
    {
        return _metadata.TryGetValue(key, out var value) && value is T typed ? typed : default;
    }
}
