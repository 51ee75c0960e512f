// Part of the stand-in for the UCIS library, written from URadioServer's call sites.
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace UCIS.Xml
{
	// One XML document per message; on the stream every document ends with a '\0' byte (Flash XMLSocket convention).
	public class XmlSocket
	{
		readonly Stream stream;
		readonly byte[] readBuffer = new byte[4096];
		int readOffset, readCount;
		MemoryStream writeBuffer;
		protected XmlWriter pWriter;

		public XmlSocket(Stream stream)
		{
			this.stream = stream;
			ReaderSettings = new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Document, DtdProcessing = DtdProcessing.Prohibit, IgnoreComments = true, CloseInput = false };
			WriterSettings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), ConformanceLevel = ConformanceLevel.Document, OmitXmlDeclaration = true, CloseOutput = false };
		}

		public Stream BaseStream { get { return stream; } }
		protected XmlReaderSettings ReaderSettings { get; private set; }
		protected XmlWriterSettings WriterSettings { get; private set; }

		// The next document, or null at the end of the stream. An XML declaration is dropped, so FirstChild is the root element.
		public virtual XmlDocument ReadDocument()
		{
			MemoryStream data = new MemoryStream();
			while (true)
			{
				if (readCount == 0)
				{
					readOffset = 0;
					readCount = stream.Read(readBuffer, 0, readBuffer.Length);
					if (readCount <= 0)
					{
						readCount = 0;
						return null;
					}
				}
				int end = Array.IndexOf(readBuffer, (byte)0, readOffset, readCount);
				int n = (end < 0 ? readOffset + readCount : end) - readOffset;
				data.Write(readBuffer, readOffset, n);
				readOffset += n;
				readCount -= n;
				if (end < 0) continue;
				readOffset++;
				readCount--;
				if (data.Length == 0) continue;
				data.Position = 0;
				XmlDocument doc = new XmlDocument();
				using (XmlReader reader = XmlReader.Create(data, ReaderSettings)) doc.Load(reader);
				if (doc.FirstChild is XmlDeclaration) doc.RemoveChild(doc.FirstChild);
				return doc;
			}
		}

		protected virtual void CreateWriter()
		{
			writeBuffer = new MemoryStream();
			pWriter = XmlWriter.Create(writeBuffer, WriterSettings);
		}

		// Sends the buffered document and its '\0' in one write.
		protected virtual void CloseWriter()
		{
			try
			{
				pWriter.Close();
				writeBuffer.WriteByte(0);
				stream.Write(writeBuffer.GetBuffer(), 0, (int)writeBuffer.Length);
			}
			finally
			{
				pWriter = null;
				writeBuffer = null;
			}
		}

		public void WriteStartDocument()
		{
			CreateWriter();
			pWriter.WriteStartDocument();
		}

		public void WriteEndDocument()
		{
			pWriter.WriteEndDocument();
			CloseWriter();
		}

		public void WriteStartElement(string name)
		{
			pWriter.WriteStartElement(name);
		}

		public void WriteEndElement()
		{
			pWriter.WriteEndElement();
		}

		public void WriteElementString(string name, string value)
		{
			pWriter.WriteElementString(name, value);
		}

		public virtual void WriteRawDocument(string xml)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(xml + "\0");
			stream.Write(bytes, 0, bytes.Length);
		}

		public virtual void Flush()
		{
			if (pWriter != null) pWriter.Flush();
			if (stream != null) stream.Flush();
		}

		public virtual void Close()
		{
			pWriter = null;
			writeBuffer = null;
			if (stream != null) stream.Close();
		}
	}
}
