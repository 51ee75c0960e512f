using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Xml;

namespace URadioServer.Tests
{
	/// <summary>An XML client as the web clients speak it on Server.Port: one document per message, each ended by a 0 byte.</summary>
	sealed class XmlClient : IDisposable
	{
		readonly TcpClient _tcp;
		readonly Stream _stream;

		public XmlClient(int port)
		{
			_tcp = new TcpClient("127.0.0.1", port);
			// Each read gives up after 10 s.
			_tcp.ReceiveTimeout = 10000;
			_stream = _tcp.GetStream();
		}

		/// <summary>A protocol 3 (GTC) session, returned once the user is in the receiver's user list.</summary>
		public static XmlClient Login(int port, string session)
		{
			var c = new XmlClient(port);
			c.Send("<GTC><SID>" + session + "</SID><PROTO>3</PROTO></GTC>");
			// The user's own entry is marked with <This />.
			c.ReadUntil("USERS", "<This />");
			return c;
		}

		public void Send(string document)
		{
			byte[] data = Encoding.UTF8.GetBytes(document + "\0");
			_stream.Write(data, 0, data.Length);
		}

		/// <summary>The next document from the server, or null when it closed the connection.</summary>
		public XmlDocument Read()
		{
			List<byte> doc = new List<byte>();
			int b;
			while ((b = _stream.ReadByte()) > 0) doc.Add((byte)b);
			// Null only when the stream ended with nothing pending. A partial document at close is
			// still parsed.
			if (b < 0 && doc.Count == 0) return null;
			XmlDocument x = new XmlDocument();
			x.LoadXml(Encoding.UTF8.GetString(doc.ToArray()));
			return x;
		}

		/// <summary>Reads documents until one has this root element (and, if given, contains the text); fails at close, at timeout, or when none has come within 60 s.</summary>
		public XmlDocument ReadUntil(string root, string contains = null)
		{
			DateTime deadline = DateTime.UtcNow.AddSeconds(60);
			XmlDocument x;
			// The deadline is checked only between documents, so a single Read can run past it by
			// up to the receive timeout.
			while (DateTime.UtcNow < deadline && (x = Read()) != null)
				if (x.DocumentElement.Name == root && (contains == null || x.OuterXml.Contains(contains))) return x;
			throw new EndOfStreamException("closed or 60 s passed before <" + root + "> " + contains);
		}

		public void Dispose()
		{
			_tcp.Close();
		}
	}
}
