namespace TorroZo.Common.AspNetCore.Attributes;

/// <summary>
/// Marks an action or a controller whose responses TorroZoApiOutputFormatter writes raw,
/// with no envelope and no transformation.
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
public class BypassApiOutputFormatterAttribute : Attribute
{
}
