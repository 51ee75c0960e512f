/*
 * Maps the server port on the NAT gateway through UPnP. Both public methods do nothing unless
 * NeedNat is set. Invoke queues discovery and the SOAP POST on the thread pool, so callers return
 * before the gateway answers, and a failure is only logged. The port and protocol last forwarded
 * are kept in static fields so that the delete call can name the mapping, and discovery is
 * repeated on every call.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

namespace URadioServer
{
    /// <summary>
    /// Asks the Internet gateway (UPnP IGD) to forward the server port when this node sits behind NAT.
    /// </summary>
    internal static class UPnPHelper
    {
        /// <summary>Local address of this node on the NAT side, set by GTHub.</summary>
        internal static string IP;
        internal static bool NeedNat;
        /// <summary>Where SSDP discovery is sent.</summary>
        internal static IPEndPoint DiscoveryEndPoint = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);

        private static int _port;
        private static string _protocol;

        public static void InvokeForwardPort(int port, ProtocolType protocol, string description)
        {
            if (!NeedNat) return;
            // Saved before the request is sent; a second forward overwrites them, so only the
            // latest mapping can be deleted.
            _port = port;
            // ProtocolType.Tcp becomes "TCP", the form the gateway expects.
            _protocol = protocol.ToString().ToUpperInvariant();
            // The external port equals the internal one, and a lease of 0 asks for no expiry. The
            // description is XML-escaped, but IP is inserted as it stands.
            Invoke("AddPortMapping", "<NewRemoteHost></NewRemoteHost><NewExternalPort>" + port + "</NewExternalPort><NewProtocol>" + _protocol +
                "</NewProtocol><NewInternalPort>" + port + "</NewInternalPort><NewInternalClient>" + IP + "</NewInternalClient><NewEnabled>1</NewEnabled>" +
                "<NewPortMappingDescription>" + System.Security.SecurityElement.Escape(description) + "</NewPortMappingDescription><NewLeaseDuration>0</NewLeaseDuration>");
        }

        public static void InvokeDeleteForwardingRule()
        {
            // A _port of 0 means no forward has been requested in this process.
            if (!NeedNat || _port == 0) return;
            Invoke("DeletePortMapping", "<NewRemoteHost></NewRemoteHost><NewExternalPort>" + _port + "</NewExternalPort><NewProtocol>" + _protocol + "</NewProtocol>");
        }

        static void Invoke(string action, string arguments)
        {
            // Running on a pool thread keeps the caller from waiting up to 3 s for discovery plus
            // the HTTP round trip.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string service;
                    string control = Discover(out service);
                    string body = "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body><u:" +
                        action + " xmlns:u=\"" + service + "\">" + arguments + "</u:" + action + "></s:Body></s:Envelope>";
                    WebClient wc = new WebClient();
                    wc.Headers.Add("Content-Type", "text/xml; charset=\"utf-8\"");
                    // The SOAPAction header is the quoted "serviceType#action", as UPnP control
                    // requires.
                    wc.Headers.Add("SOAPAction", "\"" + service + "#" + action + "\"");
                    wc.UploadString(control, body);
                    Logger.Log("UPnP: " + action + " done for port " + _port);
                }
                catch (Exception e)
                {
                    // Every failure ends here (no LOCATION header, no WAN service, receive
                    // timeout, HTTP error); it is logged once and is not retried.
                    Logger.Log("UPnP: " + action + " failed: " + e.Message);
                }
            });
        }

        /// <summary>
        /// Finds the gateway by SSDP and returns the control URL of its WAN connection service.
        /// </summary>
        static string Discover(out string service)
        {
            string location = null;
            using (UdpClient udp = new UdpClient())
            {
                byte[] req = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\n\r\n");
                // Receive throws a SocketException if no reply arrives within 3000 ms, and Invoke
                // logs it.
                udp.Client.ReceiveTimeout = 3000;
                udp.Send(req, req.Length, DiscoveryEndPoint);
                IPEndPoint from = null;
                // Only the first reply datagram is read, so if several gateways answer, the first
                // one wins. Substring(9) drops "LOCATION:", and Trim removes the CR left by
                // splitting on LF.
                foreach (string line in Encoding.ASCII.GetString(udp.Receive(ref from)).Split('\n'))
                    if (line.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase))
                        location = line.Substring(9).Trim();
            }
            if (location == null) throw new IOException("no gateway location");

            XmlDocument desc = new XmlDocument();
            desc.LoadXml(new WebClient().DownloadString(location));
            // The first service of type WANIPConnection or WANPPPConnection, of any version, is
            // taken. A relative controlURL is resolved against the description's URL.
            foreach (XmlNode node in desc.GetElementsByTagName("service"))
            {
                service = node["serviceType"].InnerText;
                if (service.StartsWith("urn:schemas-upnp-org:service:WANIPConnection:") || service.StartsWith("urn:schemas-upnp-org:service:WANPPPConnection:"))
                    return new Uri(new Uri(location), node["controlURL"].InnerText).ToString();
            }
            throw new IOException("gateway has no WAN connection service");
        }
    }
}
