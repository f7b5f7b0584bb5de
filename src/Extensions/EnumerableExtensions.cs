using System;
using System.Collections.Generic;
using System.Linq;

namespace cil2as.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Lazy: the prefix comes first, and items is enumerated only when the result is.
        /// </summary>
        public static IEnumerable<T> Prepend<T>(this IEnumerable<T> items, T prefix)
        {
            return new[]{prefix}.Concat(items);
        }

        public static string CommaSeparatedListOf<T>(this IEnumerable<T> items, Func<T, string> selector)
        {
            return items.Select(selector).CommaSeparatedList();
        }

        public static string CommaSeparatedList(this IEnumerable<string> items)
        {
            return items.SeparatedList(", ");
        }

        /// <summary>
        /// An empty input gives an empty string. For example, ["a","b"] with ", " gives "a, b".
        /// </summary>
        public static string SeparatedList(this IEnumerable<string> items, string separator)
        {
            return String.Join(separator, items.ToArray());
        }
    }
}
