using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Security.Cryptography.X509Certificates;
namespace Licensing
{
	/// <summary>
	/// Handler with no arguments, raised when the connection to the server is restored.
	/// </summary>
	public delegate void ServerReconnectedHandler();
}
internal delegate void ReconnectionHandler();
