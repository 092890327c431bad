using System.Collections.Generic;
using System.Linq;

namespace Calbevia.DotNet.Extensions
{
	public static class EnumerableExtensions
	{
		/// <summary>
		/// True when both sequences hold the same items the same number of times, in any order.
		/// </summary>
		public static bool ScrambledEquals<T>(this IEnumerable<T> first, IEnumerable<T> second)
		{
			var counts = new Dictionary<T, int>();
			foreach (var item in first)
			{
				counts.TryGetValue(item, out var n);
				counts[item] = n + 1;
			}
			foreach (var item in second)
			{
				counts.TryGetValue(item, out var n);
				if (n == 0)
				{
					return false;
				}
				counts[item] = n - 1;
			}
			return counts.Values.All(n => n == 0);
		}
	}
}
