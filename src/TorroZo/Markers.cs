namespace TorroZo;

/// <summary>
/// Marker interface: a type that implements it is skipped by assembly-scanning registration.
/// </summary>
public interface IDisableAssemblyLoad
{
}

/// <summary>
/// String helpers.
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// Tells whether the string is null or empty.
    /// </summary>
    public static bool IsNullOrEmpty(this string? value) => string.IsNullOrEmpty(value);
}
