// Part of the stand-in for the UCIS library (the maker's own library), written from URadioServer's call sites.
using System;
using System.Globalization;
using System.Text;

namespace UCIS.Pml
{
	/// <summary>
	/// Decodes JSON into Pml: object → PmlDictionary (a repeated key keeps the last value), array → PmlCollection,
	/// string → PmlString, integer → PmlInteger (signed, or unsigned above long.MaxValue), true/false → PmlInteger 1/0,
	/// null → PmlNull. A number with a fraction or exponent becomes a PmlString holding its text (its To* methods still parse it).
	/// Malformed input throws FormatException.
	/// </summary>
	public static class PmlJsonReader
	{
		public static PmlElement DecodeMessage(string json)
		{
			if (json == null) throw new ArgumentNullException("json");
			int pos = 0;
			PmlElement result = ReadValue(json, ref pos);
			SkipWhitespace(json, ref pos);
			if (pos != json.Length) throw Error(json, pos, "unexpected text after the value");
			return result;
		}

		private static PmlElement ReadValue(string s, ref int pos)
		{
			SkipWhitespace(s, ref pos);
			if (pos >= s.Length) throw Error(s, pos, "unexpected end");
			char c = s[pos];
			if (c == '{')
			{
				PmlDictionary dict = new PmlDictionary();
				pos++;
				SkipWhitespace(s, ref pos);
				if (pos < s.Length && s[pos] == '}')
				{
					pos++;
					return dict;
				}
				while (true)
				{
					SkipWhitespace(s, ref pos);
					if (pos >= s.Length || s[pos] != '"') throw Error(s, pos, "expected a key");
					string key = ReadString(s, ref pos);
					Expect(s, ref pos, ':');
					dict[key] = ReadValue(s, ref pos);
					if (Expect(s, ref pos, ',', '}') == '}') return dict;
				}
			}
			if (c == '[')
			{
				PmlCollection coll = new PmlCollection();
				pos++;
				SkipWhitespace(s, ref pos);
				if (pos < s.Length && s[pos] == ']')
				{
					pos++;
					return coll;
				}
				while (true)
				{
					coll.Add(ReadValue(s, ref pos));
					if (Expect(s, ref pos, ',', ']') == ']') return coll;
				}
			}
			if (c == '"') return new PmlString(ReadString(s, ref pos));
			if (ReadWord(s, ref pos, "true")) return new PmlInteger(1);
			if (ReadWord(s, ref pos, "false")) return new PmlInteger(0);
			if (ReadWord(s, ref pos, "null")) return new PmlNull();
			return ReadNumber(s, ref pos);
		}

		private static PmlElement ReadNumber(string s, ref int pos)
		{
			int start = pos;
			bool integer = true;
			if (pos < s.Length && s[pos] == '-') pos++;
			while (pos < s.Length && "0123456789.eE+-".IndexOf(s[pos]) >= 0)
			{
				if (!char.IsDigit(s[pos])) integer = false;
				pos++;
			}
			string text = s.Substring(start, pos - start);
			long l;
			ulong u;
			double d;
			if (integer && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return new PmlInteger(l);
			if (integer && ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out u)) return new PmlInteger(u);
			if (text.Length > 0 && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return new PmlString(text);
			throw Error(s, start, "invalid value");
		}

		private static string ReadString(string s, ref int pos)
		{
			StringBuilder sb = new StringBuilder();
			pos++; // opening quote
			while (true)
			{
				if (pos >= s.Length) throw Error(s, pos, "unterminated string");
				char c = s[pos++];
				if (c == '"') return sb.ToString();
				if (c != '\\')
				{
					sb.Append(c);
					continue;
				}
				if (pos >= s.Length) throw Error(s, pos, "unterminated string");
				c = s[pos++];
				switch (c)
				{
					case '"': case '\\': case '/': sb.Append(c); break;
					case 'b': sb.Append('\b'); break;
					case 'f': sb.Append('\f'); break;
					case 'n': sb.Append('\n'); break;
					case 'r': sb.Append('\r'); break;
					case 't': sb.Append('\t'); break;
					case 'u':
						int code;
						if (pos + 4 > s.Length || !int.TryParse(s.Substring(pos, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
							throw Error(s, pos, "invalid \\u escape");
						sb.Append((char)code);
						pos += 4;
						break;
					default:
						throw Error(s, pos - 1, "invalid escape");
				}
			}
		}

		private static bool ReadWord(string s, ref int pos, string word)
		{
			if (string.CompareOrdinal(s, pos, word, 0, word.Length) != 0) return false;
			pos += word.Length;
			return true;
		}

		private static char Expect(string s, ref int pos, params char[] allowed)
		{
			SkipWhitespace(s, ref pos);
			if (pos >= s.Length || Array.IndexOf(allowed, s[pos]) < 0) throw Error(s, pos, "expected '" + new string(allowed) + "'");
			return s[pos++];
		}

		private static void SkipWhitespace(string s, ref int pos)
		{
			while (pos < s.Length && (s[pos] == ' ' || s[pos] == '\t' || s[pos] == '\n' || s[pos] == '\r')) pos++;
		}

		private static FormatException Error(string s, int pos, string what)
		{
			return new FormatException("Invalid JSON at position " + pos + ": " + what);
		}
	}
}
