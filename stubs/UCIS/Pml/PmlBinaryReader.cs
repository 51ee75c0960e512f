// Part of the stand-in for the UCIS library (the maker's own library), written from URadioServer's call sites.
using System;
using System.IO;
using System.Text;

namespace UCIS.Pml
{
	/// <summary>Reads one Pml element in the encoding PmlBinaryWriter describes. A stream that ends inside an element throws EndOfStreamException.</summary>
	public class PmlBinaryReader
	{
		private readonly Stream stream;

		public PmlBinaryReader(Stream stream)
		{
			if (stream == null) throw new ArgumentNullException("stream");
			this.stream = stream;
		}

		public PmlElement ReadMessage()
		{
			using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true)) return Read(reader);
		}

		private PmlElement Read(BinaryReader reader)
		{
			byte type = reader.ReadByte();
			switch (type)
			{
				case PmlBinaryWriter.TypeNull:
					return new PmlNull();
				case PmlBinaryWriter.TypeDictionary:
					{
						PmlDictionary dict = new PmlDictionary();
						for (int n = ReadCount(reader); n > 0; n--)
						{
							string key = Encoding.UTF8.GetString(ReadBytes(reader));
							dict[key] = Read(reader);
						}
						return dict;
					}
				case PmlBinaryWriter.TypeCollection:
					{
						PmlCollection coll = new PmlCollection();
						for (int n = ReadCount(reader); n > 0; n--) coll.Add(Read(reader));
						return coll;
					}
				case PmlBinaryWriter.TypeString:
					return new PmlString(Encoding.UTF8.GetString(ReadBytes(reader)));
				case PmlBinaryWriter.TypeSigned:
					return new PmlInteger(reader.ReadInt64());
				case PmlBinaryWriter.TypeUnsigned:
					return new PmlInteger(reader.ReadUInt64());
				case PmlBinaryWriter.TypeBinary:
					return new PmlBinary(ReadBytes(reader));
				default:
					throw new InvalidDataException("Unknown Pml type byte " + type);
			}
		}

		private int ReadCount(BinaryReader reader)
		{
			int n = reader.ReadInt32();
			if (n < 0) throw new InvalidDataException("Negative Pml length " + n);
			return n;
		}

		private byte[] ReadBytes(BinaryReader reader)
		{
			int n = ReadCount(reader);
			if (stream.CanSeek && n > stream.Length - stream.Position) throw new EndOfStreamException();
			byte[] bytes = reader.ReadBytes(n);
			if (bytes.Length != n) throw new EndOfStreamException();
			return bytes;
		}
	}
}
