// Part of the stand-in for the UCIS library, written from URadioServer's call sites.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UCIS.Net;

namespace UCIS.Net.TCPServer
{
	public interface IModule
	{
		// Returns false when the module keeps the connection, true when the server may close it.
		bool Accept(TCPStream stream);
	}
}

namespace UCIS
{
	public class TCPServer
	{
		readonly List<TCPStream> clients = new List<TCPStream>();
		readonly object listenerLock = new object();
		Socket listener;

		public Dictionary<char, UCIS.Net.TCPServer.IModule> Modules { get; } = new Dictionary<char, UCIS.Net.TCPServer.IModule>();

		// A snapshot of the open connections.
		public List<TCPStream> Clients { get { lock (clients) return new List<TCPStream>(clients); } }

		public void Listen(int port)
		{
			Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			s.Bind(new IPEndPoint(IPAddress.Any, port));
			s.Listen(128);
			lock (listenerLock)
			{
				if (listener != null) listener.Close();
				listener = s;
			}
			new Thread(AcceptLoop) { IsBackground = true, Name = "TCPServer:" + port }.Start(s);
		}

		public void Stop()
		{
			lock (listenerLock)
			{
				if (listener != null) listener.Close();
				listener = null;
			}
		}

		public void Close(bool closeClients)
		{
			Stop();
			if (closeClients) foreach (TCPStream c in Clients) c.Close();
		}

		void AcceptLoop(object state)
		{
			Socket s = (Socket)state;
			while (true)
			{
				Socket client;
				try
				{
					client = s.Accept();
				}
				catch (SocketException)
				{
					lock (listenerLock) if (listener != s) return;
					continue;
				}
				catch (ObjectDisposedException)
				{
					return;
				}
				new Thread(Serve) { IsBackground = true }.Start(client);
			}
		}

		void Serve(object state)
		{
			Socket socket = (Socket)state;
			TCPStream stream = new TCPStream(socket);
			lock (clients) clients.Add(stream);
			stream.Closed += delegate (TCPStream s) { lock (clients) clients.Remove(s); };
			try
			{
				// Peek, so the first byte stays readable by the module.
				byte[] first = new byte[1];
				UCIS.Net.TCPServer.IModule module;
				if (socket.Receive(first, 0, 1, SocketFlags.Peek) == 1 && Modules.TryGetValue((char)first[0], out module))
				{
					if (!module.Accept(stream)) return;
				}
			}
			catch (Exception)
			{
			}
			stream.Close();
		}
	}
}
