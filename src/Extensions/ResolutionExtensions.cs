/*
 * Resolves Cecil type and method references to definitions and throws ResolutionException instead
 * of returning null. Both public overloads go through one generic helper that rejects fake
 * references before calling Cecil's Resolve.
 */
using System;
using Mono.Cecil;

namespace cil2as.Extensions
{
    internal static class ResolutionExtensions
    {
        public static TypeDefinition CheckedResolve(this TypeReference type)
        {
            return type.Resolve(reference => reference.Resolve());
        }

        public static MethodDefinition CheckedResolve(this MethodReference method)
        {
            return method.Resolve(reference => reference.Resolve());
        }

        private static TDefinition Resolve<TReference, TDefinition>(this TReference reference, Func<TReference, TDefinition> resolve)
            where TReference : MemberReference
            where TDefinition : class, IMemberDefinition
        {
            // A fake reference throws without any resolve attempt, and a null result from resolve
            // throws the same exception type.
            if (reference.IsFake())
                throw new ResolutionException(reference);

            var resolved = resolve(reference);
            if (resolved == null)
                throw new ResolutionException(reference);

            return resolved;
        }
    }
}
