// Part of the stand-in for the UCIS library (the maker's own library), written from URadioServer's call sites.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UCIS.Pml
{
	/// <summary>
	/// Encodes a Pml element as JSON: dictionary → object (insertion order), collection → array, string → string,
	/// integer → number, null → null, binary → base64 string. The output is pure ASCII: other characters are written as \uXXXX.
	/// </summary>
	public static class PmlJsonWriter
	{
		public static string EncodeMessage(PmlElement message)
		{
			StringBuilder sb = new StringBuilder();
			Write(sb, message);
			return sb.ToString();
		}

		private static void Write(StringBuilder sb, PmlElement element)
		{
			switch (element == null ? PmlType.Null : element.Type)
			{
				case PmlType.Null:
					sb.Append("null");
					break;
				case PmlType.Dictionary:
					sb.Append('{');
					bool first = true;
					foreach (KeyValuePair<string, PmlElement> kv in (PmlDictionary)element)
					{
						if (!first) sb.Append(',');
						first = false;
						WriteString(sb, kv.Key);
						sb.Append(':');
						Write(sb, kv.Value);
					}
					sb.Append('}');
					break;
				case PmlType.Collection:
					sb.Append('[');
					bool firstItem = true;
					foreach (PmlElement item in (PmlCollection)element)
					{
						if (!firstItem) sb.Append(',');
						firstItem = false;
						Write(sb, item);
					}
					sb.Append(']');
					break;
				case PmlType.Integer:
					sb.Append(element.ToString());
					break;
				case PmlType.Binary:
					WriteString(sb, Convert.ToBase64String(((PmlBinary)element).ToByteArray()));
					break;
				default:
					WriteString(sb, element.ToString());
					break;
			}
		}

		private static void WriteString(StringBuilder sb, string s)
		{
			sb.Append('"');
			foreach (char c in s)
			{
				switch (c)
				{
					case '"': sb.Append("\\\""); break;
					case '\\': sb.Append("\\\\"); break;
					case '\b': sb.Append("\\b"); break;
					case '\f': sb.Append("\\f"); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '\t': sb.Append("\\t"); break;
					default:
						if (c < 0x20 || c > 0x7E) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
						else sb.Append(c);
						break;
				}
			}
			sb.Append('"');
		}
	}
}
