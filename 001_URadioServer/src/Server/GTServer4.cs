/*
 * Entry point for clients arriving over raw TCP or over HTTP WebSocket. Each path wraps the
 * connection in a string socket and hands it to a new GTController4 along with a protocol string.
 * Over TCP that string is the first message read, and over HTTP it is the path after "/gtws4/".
 */
using System;

using UCIS.Net;
using UCIS.Net.TCPServer;
using UCIS.Net.HTTP;
using UCIS.Pml;
using UCIS.Util;

namespace URadioServer
{
	class GTServer4 : UCIS.Net.TCPServer.IModule, IHTTPContentProvider
	{
		ServerManager _server;

		public GTServer4(ServerManager server)
		{
			_server = server;
		}

		public bool Accept(TCPStream socket)
		{
			GTCFlashSocket sk = new GTCFlashSocket(socket);
			GTController4 client = new GTController4(_server, sk);
			client.ServeClient(sk.ReadMessage());
			return false;
		}

		public void ServeRequest(HTTPContext context)
		{
			string path = context.RequestPath;
			if (!path.StartsWith("/gtws4/"))
			{
				// Any path outside "/gtws4/" gets a 500 response.
				context.SendErrorResponse(500);
				return;
			};
			// Seven is the length of "/gtws4/", so "/gtws4/abc" gives "abc".
			string proto = path.Substring(7);

			context.Socket.SendTimeout = 5000;
			context.Socket.ReceiveTimeout = 10000;
			GTCWebSocket sk = new GTCWebSocket(new WebSocketPacketStream(context));
			new GTController4(_server, sk).ServeClient(proto);
		}
	}
}
