// Part of the stand-in for the UCIS library, written from URadioServer's call sites.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace UCIS.Net.HTTP
{
	public interface IHTTPContentProvider
	{
		void ServeRequest(HTTPContext context);
	}

	public class HTTPServer : UCIS.Net.TCPServer.IModule
	{
		public IHTTPContentProvider ContentProvider { get; set; }

		public bool Accept(TCPStream stream)
		{
			while (true)
			{
				HTTPContext context = HTTPContext.ReadRequest(stream);
				if (context == null) return true;
				try
				{
					IHTTPContentProvider provider = ContentProvider;
					if (provider == null) context.SendErrorResponse(404);
					else provider.ServeRequest(context);
				}
				catch (Exception)
				{
					if (context.State != HTTPContext.ResponseState.None) return true;
				}
				if (context.State == HTTPContext.ResponseState.None) context.SendErrorResponse(500);
				if (context.State == HTTPContext.ResponseState.Error) return true;
				// A response without Content-Length (a stream, a WebSocket) leaves the connection to the provider.
				if (!context.HasContentLength) return false;
				if (!context.KeepAlive || stream.IsClosed) return true;
			}
		}
	}

	public class HTTPContext
	{
		internal enum ResponseState { None, HeadersSent, Error }

		readonly TCPStream stream;
		readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		readonly List<KeyValuePair<string, string>> responseHeaders = new List<KeyValuePair<string, string>>();
		int requestVersion, status = 200;

		internal ResponseState State { get; private set; }
		internal string RequestMethod { get; private set; }
		public string RequestPath { get; private set; }
		public string RequestQuery { get; private set; }
		public int HTTPVersion { get; set; } = 11;
		public TCPStream TCPStream { get { return stream; } }
		public Socket Socket { get { return stream.Socket; } }

		HTTPContext(TCPStream stream)
		{
			this.stream = stream;
		}

		// Reads one request (request line and headers); null at end of stream. A malformed request gets a 400.
		internal static HTTPContext ReadRequest(TCPStream stream)
		{
			string line = ReadLine(stream);
			while (line != null && line.Length == 0) line = ReadLine(stream);
			if (line == null) return null;
			HTTPContext context = new HTTPContext(stream);
			string[] parts = line.Split(' ');
			bool valid = parts.Length == 3 && parts[2].StartsWith("HTTP/1.");
			if (valid)
			{
				context.RequestMethod = parts[0];
				context.requestVersion = parts[2] == "HTTP/1.0" ? 10 : 11;
				int q = parts[1].IndexOf('?');
				context.RequestPath = q < 0 ? parts[1] : parts[1].Substring(0, q);
				context.RequestQuery = q < 0 ? null : parts[1].Substring(q + 1);
			}
			while ((line = ReadLine(stream)) != null && line.Length > 0)
			{
				int colon = line.IndexOf(':');
				if (colon <= 0) { valid = false; continue; }
				string name = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim(), old;
				context.requestHeaders[name] = context.requestHeaders.TryGetValue(name, out old) ? old + ", " + value : value;
			}
			if (line == null) return null;
			if (!valid)
			{
				context.SendErrorResponse(400);
				return null;
			}
			return context;
		}

		// Reads a CRLF (or LF) terminated line byte by byte, so nothing past the headers is consumed.
		static string ReadLine(Stream stream)
		{
			MemoryStream line = new MemoryStream();
			while (true)
			{
				int b = stream.ReadByte();
				if (b == -1) return null;
				if (b == '\n') break;
				line.WriteByte((byte)b);
			}
			int length = (int)line.Length;
			if (length > 0 && line.GetBuffer()[length - 1] == '\r') length--;
			return Encoding.UTF8.GetString(line.GetBuffer(), 0, length);
		}

		internal string GetRequestHeader(string name)
		{
			string value;
			return requestHeaders.TryGetValue(name, out value) ? value : null;
		}

		string GetResponseHeader(string name)
		{
			foreach (KeyValuePair<string, string> h in responseHeaders) if (string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)) return h.Value;
			return null;
		}

		internal bool HasContentLength { get { return status != 101 && GetResponseHeader("Content-Length") != null; } }

		// True when another request may follow on this connection.
		internal bool KeepAlive
		{
			get
			{
				return requestVersion >= 11 && HTTPVersion >= 11 && !string.Equals(GetRequestHeader("Connection"), "close", StringComparison.OrdinalIgnoreCase)
					&& !string.Equals(GetResponseHeader("Connection"), "close", StringComparison.OrdinalIgnoreCase);
			}
		}

		public void SendStatus(int status)
		{
			if (State != ResponseState.None) throw new InvalidOperationException("The response headers have been sent already");
			this.status = status;
		}

		public void SendHeader(string name, string value)
		{
			if (State != ResponseState.None) throw new InvalidOperationException("The response headers have been sent already");
			responseHeaders.Add(new KeyValuePair<string, string>(name, value));
		}

		public Stream GetDirectStream()
		{
			if (State == ResponseState.None)
			{
				if (GetResponseHeader("Connection") == null && GetResponseHeader("Content-Length") == null) SendHeader("Connection", "close");
				StringBuilder sb = new StringBuilder();
				sb.Append(HTTPVersion >= 11 ? "HTTP/1.1 " : "HTTP/1.0 ").Append(status).Append(' ').Append(ReasonPhrase(status)).Append("\r\n");
				foreach (KeyValuePair<string, string> h in responseHeaders) sb.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
				sb.Append("\r\n");
				byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
				State = ResponseState.HeadersSent;
				stream.Write(bytes, 0, bytes.Length);
			}
			return stream;
		}

		public void SendErrorResponse(int status)
		{
			if (State != ResponseState.None)
			{
				State = ResponseState.Error;
				stream.Close();
				return;
			}
			byte[] body = Encoding.UTF8.GetBytes(status + " " + ReasonPhrase(status) + "\r\n");
			this.status = status;
			responseHeaders.Clear();
			SendHeader("Content-Type", "text/plain");
			SendHeader("Content-Length", body.Length.ToString());
			SendHeader("Connection", "close");
			GetDirectStream();
			State = ResponseState.Error;
			stream.Write(body, 0, body.Length);
		}

		static string ReasonPhrase(int status)
		{
			switch (status)
			{
				case 101: return "Switching Protocols";
				case 200: return "OK";
				case 400: return "Bad Request";
				case 403: return "Forbidden";
				case 404: return "Not Found";
				case 500: return "Internal Server Error";
				default: return "Status " + status;
			}
		}
	}

	public class HTTPPathSelector : IHTTPContentProvider
	{
		readonly Dictionary<string, IHTTPContentProvider> prefixes = new Dictionary<string, IHTTPContentProvider>();

		public void AddPrefix(string prefix, IHTTPContentProvider contentProvider)
		{
			lock (prefixes) prefixes[prefix] = contentProvider;
		}

		public void DeletePrefix(string prefix)
		{
			lock (prefixes) prefixes.Remove(prefix);
		}

		// The longest matching prefix wins; no match gives 404.
		public void ServeRequest(HTTPContext context)
		{
			string best = null;
			IHTTPContentProvider provider = null;
			lock (prefixes)
			{
				foreach (KeyValuePair<string, IHTTPContentProvider> p in prefixes)
				{
					if (context.RequestPath.StartsWith(p.Key, StringComparison.Ordinal) && (best == null || p.Key.Length > best.Length))
					{
						best = p.Key;
						provider = p.Value;
					}
				}
			}
			if (provider == null) context.SendErrorResponse(404);
			else provider.ServeRequest(context);
		}
	}

	public class HTTPContentProviderFunction : IHTTPContentProvider
	{
		readonly Action<HTTPContext> handler;

		public HTTPContentProviderFunction(Action<HTTPContext> handler)
		{
			this.handler = handler;
		}

		public void ServeRequest(HTTPContext context)
		{
			handler(context);
		}
	}
}
