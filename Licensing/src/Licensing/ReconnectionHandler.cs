/*
 * Declares two parameterless delegate types returning void.
 */
namespace Licensing
{
	public delegate void ServerReconnectedHandler();
}
/// <summary>
/// Outside any namespace, so it lives in the global namespace.
/// </summary>
internal delegate void ReconnectionHandler();
