using System.Linq;
using Mono.Cecil;

namespace cil2as.Extensions
{
    internal static class GenericBindingExtensions
    {
        /// <summary>
        /// Replaces, inside a member's declared type, the generic parameters of its declaring type
        /// and of its method by the arguments of the given instances: Func`2.Invoke's return type
        /// !1 becomes Int32 for Func&lt;string, int&gt;. Parameters without an argument stay as they are.
        /// </summary>
        public static TypeReference Bind(this TypeReference type, TypeReference declaringType, MethodReference method = null)
        {
            var parameter = type as GenericParameter;
            if (parameter != null)
            {
                var instance = (parameter.Type == GenericParameterType.Type ? (MemberReference) declaringType : method) as IGenericInstance;
                return instance != null && parameter.Position < instance.GenericArguments.Count ? instance.GenericArguments[parameter.Position] : type;
            }
            var genericInstance = type as GenericInstanceType;
            if (genericInstance != null)
                return genericInstance.ElementType.InstantiateGenericType(genericInstance.GenericArguments.Select(a => a.Bind(declaringType, method)).ToArray());
            var array = type as ArrayType;
            if (array != null) return new ArrayType(array.ElementType.Bind(declaringType, method), array.Rank);
            var byReference = type as ByReferenceType;
            return byReference != null ? new ByReferenceType(byReference.ElementType.Bind(declaringType, method)) : type;
        }
    }
}
