// Part of the stand-in for the UCIS library (the maker's own library), written from URadioServer's call sites.
using System;
using System.Collections.Generic;

namespace UCIS.Util
{
	public static class ArrayUtil
	{
		/// <summary>Copies a collection into a new array.</summary>
		public static T[] ToArray<T>(ICollection<T> collection)
		{
			T[] array = new T[collection.Count];
			collection.CopyTo(array, 0);
			return array;
		}

		/// <summary>Appends an item, replacing the array by a longer one (a null array counts as empty).</summary>
		public static void Add<T>(ref T[] array, T item)
		{
			Array.Resize(ref array, array == null ? 1 : array.Length + 1);
			array[array.Length - 1] = item;
		}

		/// <summary>Maps every item into a new array.</summary>
		public static TOut[] Convert<TIn, TOut>(IEnumerable<TIn> input, Converter<TIn, TOut> converter)
		{
			List<TOut> output = new List<TOut>();
			foreach (TIn item in input) output.Add(converter(item));
			return output.ToArray();
		}
	}
}
