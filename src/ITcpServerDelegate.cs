/*
 * Declares callbacks for a TcpServer's start, stop and accept steps, each with a success variant
 * and a failure variant carrying an error string.
 */
using System.Net.Sockets;

namespace Tinker.PeerNetwork 
{
	interface ITcpServerDelegate
	{
		void TcpServerFailedToStart(TcpServer server, string error);

		void TcpServerFailedToStop(TcpServer server, string error);

		void TcpServerFailedToAcceptConnection(TcpServer server, string error);

		void TcpServerDidStart(TcpServer server);

		void TcpServerDidStop(TcpServer server);

		/// <summary>
		/// Hands over the accepted System.Net.Sockets.TcpClient.
		/// </summary>
		void TcpServerDidAcceptConnection(TcpServer server, TcpClient client);
	}
}
