/*
 * Inclusive test on both ends of an IL range: with From 4 and To 8, offsets 4 and 8 are contained
 * and 9 is not.
 */
using ICSharpCode.Decompiler.ILAst;

namespace cil2as.Extensions
{
    internal static class ILRangeExtensions
    {
        public static bool Contains(this ILRange range, int offset)
        {
            return offset >= range.From && !(offset > range.To);
        }
    }
}
