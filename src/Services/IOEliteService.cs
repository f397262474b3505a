namespace TorroZo.Services;

/// <summary>
/// Marker interface of services that AddTorroZo registers by assembly scanning.
/// </summary>
public interface IOEliteService
{
}
