// Stand-in for the DraleTor web API (https://www.radiohub.example/api.php), the sign-in service that the SDR# plug-in's
// setup dialog asks for the user's nodes. It serves HTTPS through Mono's HttpListener, which takes the certificate and key
// of port <port> from ~/.config/.mono/httplistener/<port>.cer and .pvk; .ci/run makes them for www.radiohub.example and
// has the machine trust the certificate. It answers only C=3110&A=mynodes: the password must be the hex SHA1 of
// (hex MD5 of the password + salt + login) for an account Account.<login>=<password> in the hub's data file. The reply
// is "O" and one "<NodeID> <label>" line per node with Node.<NodeID>.Owner=<login> (label: Node.<NodeID>.Label),
// or "E <error text>".
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace HubStandIn
{
	public static class WebApi
	{
		public static HttpListener Start(Hub hub, int port)
		{
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("https://*:" + port + "/");
			listener.Start();
			listener.BeginGetContext(Serve, new object[] { listener, hub });
			hub.Print("hub: web API on " + port);
			return listener;
		}

		static void Serve(IAsyncResult ar)
		{
			object[] state = (object[])ar.AsyncState;
			HttpListener listener = (HttpListener)state[0];
			HttpListenerContext ctx;
			try { ctx = listener.EndGetContext(ar); }
			catch (Exception) { return; }
			listener.BeginGetContext(Serve, state);
			byte[] reply = Encoding.UTF8.GetBytes(Answer((Hub)state[1], ctx.Request.Url.AbsolutePath, ctx.Request.QueryString));
			ctx.Response.ContentType = "text/plain; charset=utf-8";
			ctx.Response.OutputStream.Write(reply, 0, reply.Length);
			ctx.Response.Close();
		}

		static string Answer(Hub hub, string path, System.Collections.Specialized.NameValueCollection q)
		{
			if (path != "/api.php" || q["C"] != "3110" || q["A"] != "mynodes") return "E Unknown request";
			string login = q["login"] ?? "", password;
			if (!hub.Data.TryGetValue("Account." + login, out password) || Hex(SHA1.Create(), Hex(MD5.Create(), password) + q["salt"] + login) != q["password"])
				return "E Invalid username or password";
			StringBuilder nodes = new StringBuilder("O\n");
			foreach (var kv in hub.Data)
				if (kv.Key.StartsWith("Node.") && kv.Key.EndsWith(".Owner") && kv.Value == login)
				{
					string node = kv.Key.Substring(5, kv.Key.Length - 11);
					string label;
					hub.Data.TryGetValue("Node." + node + ".Label", out label);
					nodes.Append(node + " " + (label ?? node) + "\n");
				}
			return nodes.ToString();
		}

		static string Hex(HashAlgorithm algorithm, string text)
		{
			StringBuilder hex = new StringBuilder();
			foreach (byte b in algorithm.ComputeHash(Encoding.UTF8.GetBytes(text)))
				hex.Append(b.ToString("x2"));
			return hex.ToString();
		}
	}
}
