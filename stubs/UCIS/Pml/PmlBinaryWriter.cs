// Part of the stand-in for the UCIS library (the maker's own library), written from URadioServer's call sites.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UCIS.Pml
{
	/// <summary>
	/// Writes one Pml element in the stand-in's binary encoding, without any length prefix.
	/// Encoding (all numbers little-endian): one type byte, then the payload:
	///   0 null: nothing · 1 dictionary: int32 count, then per entry a string key (as below, without type byte) and an element
	///   2 collection: int32 count, then the elements · 3 string: int32 byte count + UTF-8 bytes
	///   4 signed integer: int64 · 5 unsigned integer: uint64 · 6 binary: int32 byte count + bytes
	/// </summary>
	public class PmlBinaryWriter
	{
		internal const byte TypeNull = 0, TypeDictionary = 1, TypeCollection = 2, TypeString = 3, TypeSigned = 4, TypeUnsigned = 5, TypeBinary = 6;

		private readonly Stream stream;

		public PmlBinaryWriter(Stream stream)
		{
			if (stream == null) throw new ArgumentNullException("stream");
			this.stream = stream;
		}

		public void WriteMessage(PmlElement message)
		{
			using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true)) Write(writer, message);
		}

		private static void Write(BinaryWriter writer, PmlElement element)
		{
			switch (element == null ? PmlType.Null : element.Type)
			{
				case PmlType.Null:
					writer.Write(TypeNull);
					break;
				case PmlType.Dictionary:
					PmlDictionary dict = (PmlDictionary)element;
					writer.Write(TypeDictionary);
					writer.Write(dict.Count);
					foreach (KeyValuePair<string, PmlElement> kv in dict)
					{
						WriteBytes(writer, Encoding.UTF8.GetBytes(kv.Key));
						Write(writer, kv.Value);
					}
					break;
				case PmlType.Collection:
					PmlCollection coll = (PmlCollection)element;
					writer.Write(TypeCollection);
					writer.Write(coll.Count);
					foreach (PmlElement item in coll) Write(writer, item);
					break;
				case PmlType.String:
					writer.Write(TypeString);
					WriteBytes(writer, Encoding.UTF8.GetBytes(element.ToString()));
					break;
				case PmlType.Integer:
					if (((PmlInteger)element).IsSigned)
					{
						writer.Write(TypeSigned);
						writer.Write(element.ToInt64());
					}
					else
					{
						writer.Write(TypeUnsigned);
						writer.Write(element.ToUInt64());
					}
					break;
				case PmlType.Binary:
					writer.Write(TypeBinary);
					WriteBytes(writer, ((PmlBinary)element).ToByteArray());
					break;
				default:
					throw new NotSupportedException("Unknown Pml type " + element.Type);
			}
		}

		private static void WriteBytes(BinaryWriter writer, byte[] bytes)
		{
			writer.Write(bytes.Length);
			writer.Write(bytes);
		}
	}
}
