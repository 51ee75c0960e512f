// Part of the stand-in for the UCIS library (the maker's own library), written from URadioServer's call sites.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UCIS.Pml;

namespace UCIS.Cci
{
	/// <summary>
	/// A command line as a list of words with a current position: Command is the word at the position,
	/// GetArgument(i) the i-th word after it, and Jump moves the position on (a sub-command handler gets the same object).
	/// </summary>
	public class CciCommand
	{
		private readonly string[] words;
		private int position;

		private CciCommand(string[] words)
		{
			this.words = words;
		}

		/// <summary>
		/// Splits text into words at white space; a double-quoted part belongs to its word (the quotes are dropped,
		/// and inside them a backslash takes the next character literally). The meaning of the three flags is not known
		/// from the call sites (all pass true); they are accepted and ignored.
		/// </summary>
		public static CciCommand Parse(string text, bool flag1, bool flag2, bool flag3)
		{
			List<string> words = new List<string>();
			StringBuilder word = null;
			bool quoted = false;
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				if (quoted)
				{
					if (c == '"') quoted = false;
					else if (c == '\\' && i + 1 < text.Length) word.Append(text[++i]);
					else word.Append(c);
				}
				else if (char.IsWhiteSpace(c))
				{
					if (word != null) words.Add(word.ToString());
					word = null;
				}
				else
				{
					if (word == null) word = new StringBuilder();
					if (c == '"') quoted = true;
					else word.Append(c);
				}
			}
			if (word != null) words.Add(word.ToString());
			return new CciCommand(words.ToArray());
		}

		/// <summary>The words are the elements' text.</summary>
		public static CciCommand FromPml(IEnumerable<PmlElement> words)
		{
			List<string> list = new List<string>();
			foreach (PmlElement word in words) list.Add(word == null ? null : word.ToString());
			return new CciCommand(list.ToArray());
		}

		/// <summary>The word at the current position (null past the end).</summary>
		public string Command { get { return Word(position); } }

		/// <summary>The number of words after the current one.</summary>
		public int Count { get { return Math.Max(0, words.Length - position - 1); } }

		/// <summary>Null until Return is called.</summary>
		public CciResult Result { get; private set; }

		/// <summary>Moves the current position n words on and returns this same command.</summary>
		public CciCommand Jump(int n)
		{
			position += n;
			return this;
		}

		/// <summary>The i-th word after the current one, or null when there is none.</summary>
		public string GetArgument(int i)
		{
			return Word(position + 1 + i);
		}

		/// <summary>
		/// Sets the result. An array passed as the argument list (a string[] binds to params object[] directly), or a single
		/// argument that is another non-string IEnumerable, gives one value per element, and the result is then a list even
		/// with one element.
		/// </summary>
		public void Return(params object[] values)
		{
			bool list = values != null && (values.Length != 1 || values.GetType() != typeof(object[]));
			if (values != null && values.Length == 1 && values[0] is IEnumerable && !(values[0] is string) && !(values[0] is PmlElement))
			{
				List<object> items = new List<object>();
				foreach (object item in (IEnumerable)values[0]) items.Add(item);
				values = items.ToArray();
				list = true;
			}
			Result = new CciResult(values ?? new object[0], list);
		}

		private string Word(int index)
		{
			return index >= 0 && index < words.Length ? words[index] : null;
		}
	}

	/// <summary>The values a CCI command returned.</summary>
	public class CciResult
	{
		private readonly object[] values;
		private readonly bool list;

		internal CciResult(object[] values, bool list)
		{
			this.values = values;
			this.list = list;
		}

		/// <summary>The values as text, one per line.</summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < values.Length; i++)
			{
				if (i > 0) sb.Append('\n');
				sb.Append(values[i]);
			}
			return sb.ToString();
		}

		/// <summary>No values: PmlNull; one value returned alone: that value; otherwise a PmlCollection of the values.</summary>
		public PmlElement ToPml()
		{
			if (values.Length == 0) return new PmlNull();
			if (!list) return ToPml(values[0]);
			PmlCollection collection = new PmlCollection();
			foreach (object value in values) collection.Add(ToPml(value));
			return collection;
		}

		private static PmlElement ToPml(object value)
		{
			if (value == null) return new PmlNull();
			if (value is PmlElement) return (PmlElement)value;
			if (value is ulong || value is uint || value is ushort || value is byte) return new PmlInteger(Convert.ToUInt64(value));
			if (value is long || value is int || value is short || value is sbyte) return new PmlInteger(Convert.ToInt64(value));
			return new PmlString(value.ToString());
		}
	}
}
