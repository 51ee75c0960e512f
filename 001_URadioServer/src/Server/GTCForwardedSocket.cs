/*
 * Presents a PML channel as a string socket, taking the client address from the "IP" child of the
 * message given at creation. A null or Null-typed message ends reading with null, and written
 * strings are cast to PML elements.
 */
using System;
using System.Net;

using UCIS.Pml;

namespace URadioServer
{
	class GTCForwardedSocket : IStringSocket
	{
		IPmlChannel socket;
		IPAddress ipaddr;

		public GTCForwardedSocket(IPmlChannel socket, PmlElement msg)
		{
			this.socket = socket;
			// An address that cannot be parsed stays null and is reported as IPAddress.None.
			if (!IPAddress.TryParse(msg.GetChild("IP").ToString(), out ipaddr)) ipaddr = null;
		}

		public string ReadMessage()
		{
			var msg = socket.ReadMessage();
			if (msg == null || msg.Type == PmlType.Null) return null;
			return msg.ToString();
		}

		public IAsyncResult BeginReadMessage(AsyncCallback callback, object state)
		{
			return socket.BeginReadMessage(callback, state);
		}

		public string EndReadMessage(IAsyncResult ar)
		{
			var msg = socket.EndReadMessage(ar);
			if (msg == null || msg.Type == PmlType.Null) return null;
			return msg.ToString();
		}

		public void WriteMessage(string message)
		{
			socket.WriteMessage((PmlElement)message);
		}

		public void Close()
		{
			socket.Close();
		}

		public IPAddress IPAddress
		{
			get { return ipaddr ?? IPAddress.None; }
		}
	}
}
