using System.Collections.Generic;
using System.Linq;
using cil2as.Extensions;
using Mono.Cecil;

namespace cil2as.Decompiler.Services
{
	/// <summary>
	/// Finds the interface methods of a type that no method of the type implements under the
	/// interface method's own name: those implemented explicitly (a method of another name that
	/// overrides it) and those implemented by a method inherited from a base class. Each needs a
	/// forwarding member. Interfaces that a base class already implements are the base class's
	/// concern.
	/// </summary>
	public static class MissingMethodDelegationsAnalysis
	{
		public class DeclarationImplementationPair
		{
			public MethodDefinition Declaration;
			public MethodDefinition Implementation;
		}

		public static IEnumerable<DeclarationImplementationPair> For(TypeDefinition type)
		{
			return from @interface in type.Interfaces
			       where type.BaseType == null || !type.BaseType.IsAssignableTo(@interface.FullName)
			       let interfaceDefinition = @interface.Resolve()
			       where interfaceDefinition != null
			       from declaration in interfaceDefinition.Methods
			       let implementation = ImplementationOf(declaration, type)
			       where implementation != null && (implementation.Name != declaration.Name || implementation.DeclaringType != type)
			       select new DeclarationImplementationPair {Declaration = declaration, Implementation = implementation};
		}

		/// <summary>
		/// An explicit implementation in the type, else a method of the same name and signature
		/// in the type or the nearest base class.
		/// </summary>
		static MethodDefinition ImplementationOf(MethodDefinition declaration, TypeDefinition type)
		{
			var explicitImplementation = type.Methods.FirstOrDefault(m => m.Overrides.Any(o => o.Name == declaration.Name && o.DeclaringType.GetElementType().FullName == declaration.DeclaringType.FullName && SameParameters(o, declaration)));
			if (explicitImplementation != null) return explicitImplementation;
			for (var current = type; current != null; current = current.BaseType == null ? null : current.BaseType.Resolve())
			{
				var implementation = current.Methods.FirstOrDefault(m => m.Name == declaration.Name && !m.IsStatic && SameParameters(m, declaration));
				if (implementation != null) return implementation;
			}
			return null;
		}

		/// <summary>
		/// Parameter types are compared by full name, except where the interface's parameter type
		/// involves a generic parameter.
		/// </summary>
		static bool SameParameters(MethodReference method, MethodDefinition declaration)
		{
			return method.Parameters.Count == declaration.Parameters.Count
			       && method.Parameters.Zip(declaration.Parameters, (a, b) => b.ParameterType.ContainsGenericParameter || a.ParameterType.FullName == b.ParameterType.FullName).All(same => same);
		}
	}
}
