namespace TorroZo.Data;

/// <summary>
/// Marker interface of repositories that AddTorroZo registers by assembly scanning.
/// </summary>
/// <typeparam name="T">The entity type the repository stores.</typeparam>
public interface IOEliteDataRepository<T>
{
}
