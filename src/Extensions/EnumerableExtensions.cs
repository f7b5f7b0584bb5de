/*
 * Joins strings with a separator; CommaSeparatedListOf projects the items first and
 * CommaSeparatedList uses ", ", so a and b become "a, b" and an empty sequence gives an empty
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace cil2as.Extensions
{
    public static class EnumerableExtensions
    {
        public static string CommaSeparatedListOf<T>(this IEnumerable<T> items, Func<T, string> selector)
        {
            return items.Select(selector).CommaSeparatedList();
        }

        public static string CommaSeparatedList(this IEnumerable<string> items)
        {
            return items.SeparatedList(", ");
        }

        public static string SeparatedList(this IEnumerable<string> items, string separator)
        {
            return String.Join(separator, items.ToArray());
        }
    }
}
