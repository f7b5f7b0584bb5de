/*
 * String helpers for names and output: the case changes affect only the first character, line
 * endings become \n, and WithLineNumbers prefixes each line with its 1-based number and a tab.
 */
using System;
using System.Linq;
using System.Text;

namespace cil2as.Extensions
{
    public static class StringExtensions
    {
        public static string ToPascalCase(this string self)
        {
            // self[0] throws for an empty string; "fooBar" becomes "FooBar".
            return Char.ToUpper(self[0]) + self.Substring(1);
        }

        public static string ToCamelCase (this string self)
        {
            return Char.ToLower(self[0]) + self.Substring(1);
        }

		public static string NormalizeLineEndings(this string self)
		{
			return self.Replace("\r\n", "\n");
		}

        public static string WithLineNumbers(this string self)
        {
            // Splits on \n only, so a \r from input that was not normalised stays on its line;
            // "a\nb" gives "1\ta" and "2\tb", each followed by AppendLine's newline.
            return self.Split('\n')
                .Zip(Enumerable.Range(1, Int32.MaxValue), (line, number) => new {line,number})
                .Select(numberedLine => String.Format("{0}\t{1}", numberedLine.number, numberedLine.line))
                .Aggregate(new StringBuilder(), (sb, s) => sb.AppendLine(s))
                .ToString();
        }
    }
}
