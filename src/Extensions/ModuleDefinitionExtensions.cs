/*
 * Looks up Cecil definitions in a module from reflection types and methods: GetType<T> and
 * GetType(Type) convert the type name with CecilTypeName, and GetMethod takes the MethodInfo
 * behind a two-argument delegate and passes it to MethodDefinitionFor.
 */
using System;
using Mono.Cecil;

namespace cil2as.Extensions
{
    internal static class ModuleDefinitionExtensions
    {
        public static TypeDefinition GetType<T>(this ModuleDefinition module)
        {
            return module.GetType(typeof(T));
        }

        public static TypeDefinition GetType(this ModuleDefinition module, Type type)
        {
            return module.GetType(type.CecilTypeName());
        }

    	public static MethodDefinition GetMethod<T1, T2, TResult>(this ModuleDefinition module, System.Func<T1, T2, TResult> methodRef)
    	{
    		return module.MethodDefinitionFor(methodRef.Method);
    	}

        public static MethodDefinition MethodDefinitionFor(this ModuleDefinition module, System.Reflection.MethodInfo method)
        {
            // Finds the declaring type in this module, then asks it for a method with the same
            // name.
            return module.GetType(method.DeclaringType).GetMethod(method.Name);
        }

        public static string SimpleAssemblyName(this ModuleDefinition module)
        {
            // The short assembly name, without version or culture.
            return module.Assembly.Name.Name;
        }
    }
}
