// Part of the stand-in for the UCIS library, written from URadioServer's call sites.
using System.Collections.Generic;
using System.Security;
using System.Text;
using System.Xml;
using UCIS.Net;

namespace UCIS.Xml
{
	// Hands an XML connection to the module named by the root element of its first document.
	public class XmlServer : UCIS.Net.TCPServer.IModule
	{
		public interface IModule
		{
			void Accept(XmlSocket Socket, XmlDocument FirstMessage);
		}

		public Dictionary<string, IModule> Modules { get; } = new Dictionary<string, IModule>();

		public bool Accept(TCPStream stream)
		{
			XmlSocket socket = new XmlSocket(stream);
			XmlDocument first = socket.ReadDocument();
			IModule module;
			if (first != null && first.DocumentElement != null && Modules.TryGetValue(first.DocumentElement.Name, out module)) module.Accept(socket, first);
			return true;
		}
	}

	// Answers a Flash <policy-file-request/> with a cross-domain policy.
	public class XmlPolicyFile : XmlServer.IModule
	{
		readonly string policy;

		public XmlPolicyFile(string[] allowedDomains, int[] ports)
		{
			string toPorts = string.Join(",", ports);
			StringBuilder sb = new StringBuilder("<?xml version=\"1.0\"?><cross-domain-policy>");
			foreach (string domain in allowedDomains) sb.Append("<allow-access-from domain=\"").Append(SecurityElement.Escape(domain)).Append("\" to-ports=\"").Append(toPorts).Append("\" />");
			policy = sb.Append("</cross-domain-policy>").ToString();
		}

		public void Accept(XmlSocket Socket, XmlDocument FirstMessage)
		{
			Socket.WriteRawDocument(policy);
			Socket.Flush();
		}
	}
}
