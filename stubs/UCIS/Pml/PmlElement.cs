// Part of the stand-in for the UCIS library (the maker's own library), written from URadioServer's call sites.
using System;

namespace UCIS.Pml
{
	/// <summary>The kind of a Pml element.</summary>
	public enum PmlType
	{
		Null,
		Dictionary,
		Collection,
		String,
		Integer,
		Binary,
	}

	/// <summary>A node of a Pml message tree: null, dictionary, collection, string, integer or binary.</summary>
	public abstract class PmlElement
	{
		/// <summary>The element types under their older name; constants of PmlType so that both spellings compare with Type.</summary>
		public static class ElementType
		{
			public const PmlType Null = PmlType.Null;
			public const PmlType Dictionary = PmlType.Dictionary;
			public const PmlType Collection = PmlType.Collection;
			public const PmlType String = PmlType.String;
			public const PmlType Integer = PmlType.Integer;
			public const PmlType Binary = PmlType.Binary;
		}

		public abstract PmlType Type { get; }

		/// <summary>The child named <paramref name="name"/> of a dictionary; null when missing or when this is no dictionary.</summary>
		public virtual PmlElement GetChild(string name)
		{
			return null;
		}

		/// <summary>The value as a signed integer: integers give their value, strings are parsed, null gives 0.</summary>
		public virtual long ToInt64()
		{
			throw new InvalidCastException("A Pml " + Type + " has no integer value");
		}

		/// <summary>The value as an unsigned integer: integers give their value, strings are parsed, null gives 0.</summary>
		public virtual ulong ToUInt64()
		{
			throw new InvalidCastException("A Pml " + Type + " has no integer value");
		}

		/// <summary>True for a non-zero integer or the strings "true" and non-zero numbers.</summary>
		public virtual bool ToBoolean()
		{
			return ToInt64() != 0;
		}

		public int ToInt32() { return (int)ToInt64(); }
		public uint ToUInt32() { return (uint)ToUInt64(); }
		public sbyte ToSByte() { return (sbyte)ToInt64(); }
		public byte ToByte() { return (byte)ToUInt64(); }

		/// <summary>A null string becomes a PmlNull; any other string a PmlString.</summary>
		public static implicit operator PmlElement(string value)
		{
			return value == null ? (PmlElement)new PmlNull() : new PmlString(value);
		}

		public static implicit operator PmlElement(byte value) { return new PmlInteger(value); }
		public static implicit operator PmlElement(int value) { return new PmlInteger(value); }
		public static implicit operator PmlElement(uint value) { return new PmlInteger((ulong)value); }
		public static implicit operator PmlElement(long value) { return new PmlInteger(value); }
		public static implicit operator PmlElement(ulong value) { return new PmlInteger(value); }

		// The operand may be null (a missing dictionary key): strings give null, numbers 0, bool false.
		public static explicit operator string(PmlElement e) { return e == null || e.Type == PmlType.Null ? null : e.ToString(); }
		public static explicit operator long(PmlElement e) { return e == null ? 0 : e.ToInt64(); }
		public static explicit operator ulong(PmlElement e) { return e == null ? 0 : e.ToUInt64(); }
		public static explicit operator int(PmlElement e) { return e == null ? 0 : e.ToInt32(); }
		public static explicit operator byte(PmlElement e) { return e == null ? (byte)0 : e.ToByte(); }
		public static explicit operator bool(PmlElement e) { return e != null && e.ToBoolean(); }
	}
}
