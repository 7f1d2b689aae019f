/*
 * Holds settable proxy type, server, port and credentials; IConfiguration exposes matching proxy
 * values under other names such as ProxyAddress and ProxyUsername.
 */
using Gardalia.SocketClient;

namespace Gardalia.Interfaces
{
	public interface IProxySettings
	{
        ProxyType ProxyType { get; set; }
        string Password { get; set; }
        int ProxyPort { get; set; }
        string ProxyServer { get; set; }
        string Username { get; set; }
    }
}
