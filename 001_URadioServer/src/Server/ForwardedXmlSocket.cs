/*
 * Adapts XmlSocket to a PML message channel. The string form of each incoming message is parsed as
 * one XML document. Each outgoing document is built in a StringBuilder and sent as a single
 * PmlString when the writer is closed. The client IP comes from the request's "IP" child and falls
 * back to IPAddress.None. Close marks the socket closed and closes both writer and session, and
 * the finalizer also calls Close.
 */
using System;
using System.IO;
using UCIS.Net;
using UCIS.Pml;
using UCIS.Xml;
using System.Net;
using System.Text;
using System.Xml;

namespace URadioServer
{
    public class ForwardedXmlSocket : XmlSocket
    {
        private StringBuilder _StringBuilder;
        private IPmlChannel _Session;
        private bool _Closed;

        /// <summary>
        /// A missing request, a missing "IP" child or unparsable text all leave the IP as
        /// IPAddress.None.
        /// </summary>
        public ForwardedXmlSocket(IPmlChannel Session, PmlElement Request)
            : base(null)
        {
            _Session = Session;
            _StringBuilder = new StringBuilder();
            if (Request != null && Request.GetChild("IP")!=null)
            {
                if(!IPAddress.TryParse(Request.GetChild("IP").ToString(), out _ip))
                    _ip = IPAddress.None;
            }
            else
            {
                _ip = IPAddress.None;
            }
        }

        ~ForwardedXmlSocket()
        {
            Close();
        }

        IPAddress _ip;
        public IPAddress IP { get { return _ip; } }

        /// <summary>
        /// Cancellation of the session read is reported as a null document; any other read or parse
        /// exception propagates.
        /// </summary>
        public override XmlDocument ReadDocument()
        {
            PmlElement Message;
            try
            {
                Message = _Session.ReadMessage();
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            return ParseDocument(Message.ToString());
        }

        public XmlDocument ParseDocument(String DocumentString)
        {
            using (StringReader reader = new StringReader(DocumentString))
            {
                using (XmlReader rdr = XmlReader.Create(reader, ReaderSettings))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(rdr);
                    return doc;
                }
            }
        }

        /// <summary>
        /// The writer targets the shared StringBuilder, which CloseWriter drains into one outgoing
        /// message.
        /// </summary>
        protected override void CreateWriter()
        {
            pWriter = XmlWriter.Create(_StringBuilder, WriterSettings);
        }

        /// <summary>
        /// Flush and Close run before the text is read, so the builder holds the complete document.
        /// The builder is cleared after sending, ready for the next document.
        /// </summary>
        protected override void CloseWriter()
        {
            if (_Closed) throw new ObjectDisposedException("ForwardedXmlSocket");
            pWriter.Flush();
            pWriter.Close();
            _Session.WriteMessage(new PmlString(_StringBuilder.ToString()));
            _StringBuilder.Remove(0,_StringBuilder.Length);
        }

        public override void Flush()
        {
            if(pWriter!=null)
                pWriter.Flush();
        }

        /// <summary>
        /// Calling Close again is harmless because the writer and session are nulled after the
        /// first call. Errors from closing the writer are swallowed so the session still gets
        /// closed.
        /// </summary>
        public override void Close()
        {
            _Closed = true;
            if (pWriter != null)
            {
                try
                {
                    pWriter.Close();
                }
                catch { } 
                pWriter = null;
            }
            if (_Session != null)
            {
                _Session.Close();
                _Session = null;
            }
        }

        /// <summary>
        /// The string is sent as one message directly, bypassing the writer and the StringBuilder.
        /// </summary>
        public override void WriteRawDocument(string data)
        {
            _Session.WriteMessage(new PmlString(data));
        }
    }
}
