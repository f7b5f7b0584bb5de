namespace cil2as.Extensions
{
    internal static class TypeExtensions
    {
        /// <summary>
        /// Cecil separates nested types with '/', reflection with '+'.
        /// </summary>
        public static string CecilTypeName(this System.Type type)
        {
            return type.FullName.Replace('+', '/');
        }
    }
}
