using Mono.Cecil;

namespace cil2as.Extensions
{
    internal static class MemberReferenceExtensions
    {
        /// <summary>
        /// Synthetic references made for runtime types have no module, so nothing can resolve them.
        /// </summary>
        public static bool IsFake(this MemberReference reference)
        {
            return reference.Module == null && !(reference is TypeSpecification) && !(reference is GenericParameter);
        }
    }
}
