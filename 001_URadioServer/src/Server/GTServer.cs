/*
 * An XML-server module that gives each accepted socket and its first message to a new GTController
 * sharing the server manager.
 */
using UCIS.Xml;
using System.Net.Sockets;
using System.Xml;
using URadioServer;

namespace URadioServer
{
	class GTServer : XmlServer.IModule
	{
        ServerManager _server;
        public GTServer(ServerManager server)
        {
            _server = server;
        }

		public void Accept(XmlSocket Socket, XmlDocument FirstMessage)
		{
			GTController controller = new GTController(_server, Socket);
			controller.ServeClient(FirstMessage);
		}
	}
}
