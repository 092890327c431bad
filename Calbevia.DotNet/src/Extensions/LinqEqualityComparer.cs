/*
 * Turns two caller-supplied delegates into an IEqualityComparer<T> for LINQ operators such as
 * Distinct.
 */
using System;
using System.Collections.Generic;

namespace Calbevia.DotNet.Extensions
{
	/// <summary>
	/// An equality comparer made of two functions, for the LINQ set operators.
	/// </summary>
	public class LinqEqualityComparer<T> : IEqualityComparer<T>
	{
		private readonly Func<T, T, bool> m_fnEquals;
		private readonly Func<T, int> m_fnGetHashCode;

		private LinqEqualityComparer(Func<T, T, bool> fnEquals, Func<T, int> fnGetHashCode)
		{
			m_fnEquals = fnEquals;
			m_fnGetHashCode = fnGetHashCode;
		}

		/// <summary>
		/// The hash function must agree with the equality function: items it calls equal need equal
		/// hashes, or hashed lookups miss them.
		/// </summary>
		public static LinqEqualityComparer<T> From(Func<T, T, bool> fnEquals, Func<T, int> fnGetHashCode)
		{
			return new LinqEqualityComparer<T>(fnEquals, fnGetHashCode);
		}

		public bool Equals(T x, T y)
		{
			return m_fnEquals(x, y);
		}

		public int GetHashCode(T obj)
		{
			return m_fnGetHashCode(obj);
		}
	}
}
