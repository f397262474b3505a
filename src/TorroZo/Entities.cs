namespace TorroZo;

/// <summary>
/// Identifier of a stored entity. It holds the id's text, usually 24 hex digits.
/// </summary>
public readonly struct DbObjectId
{
    private readonly string? _value;

    /// <summary>
    /// Initializes a new instance of the <see cref="DbObjectId"/> struct from its text.
    /// </summary>
    /// <param name="value">The id text.</param>
    public DbObjectId(string value)
    {
        _value = value;
    }

    /// <summary>
    /// Returns the id text; a default id gives an empty string.
    /// </summary>
    public override string ToString() => _value ?? string.Empty;
}

/// <summary>
/// Base class of stored entities.
/// </summary>
public abstract class BaseEntity
{
    /// <summary>
    /// The entity identifier.
    /// </summary>
    public DbObjectId Id { get; set; }
}

/// <summary>
/// A list of entities.
/// </summary>
/// <typeparam name="T">The entity type.</typeparam>
public class BaseEntityCollection<T> : List<T> where T : BaseEntity
{
}
