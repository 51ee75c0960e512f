/*
 * Presents a WebSocket packet stream as a string socket, passing text messages straight through
 * with a 120-second read timeout and a 100 ms write timeout. The remote address is always reported
 * as IPAddress.None.
 */
using System.Net;

using UCIS.Net;
using UCIS.Net.HTTP;

namespace URadioServer
{
	class GTCWebSocket : IStringSocket
	{
		WebSocketPacketStream socket;

		public GTCWebSocket(WebSocketPacketStream socket)
		{
			this.socket = socket;
			socket.ReadTimeout = 120000;
			socket.WriteTimeout = 100;
		}

		public string ReadMessage()
		{
			return socket.ReadTextMessage();
		}

		public System.IAsyncResult BeginReadMessage(System.AsyncCallback callback, object state)
		{
			 return socket.BeginReadTextMessage(callback, state);
		}

		public string EndReadMessage(System.IAsyncResult ar)
		{
			return socket.EndReadTextMessage(ar);
		}

		public void WriteMessage(string message)
		{
			socket.WriteTextMessage(message);
		}

		public void Close()
		{
			socket.Close();
		}

		public System.Net.IPAddress IPAddress
		{
			get { return System.Net.IPAddress.None; }
		}
	}
}
