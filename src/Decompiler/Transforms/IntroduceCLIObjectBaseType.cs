using System.Linq;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.TypeSystem;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Introduces the custom CLIObject class as a base type to all types that inherit from System.Object.
	/// This is needed to provide the same typing semantics between CLI System.Object and the root of ActionScript objects.
	/// Without it a statement like 'object o = "foo"; o.GetType();' would refer to the method of the mapped type AS3::String.
	/// </summary>
	class IntroduceCLIObjectBaseType : DepthFirstAstTransform
	{
		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			base.VisitTypeDeclaration(typeDeclaration, data);
			// Only classes qualify; structs, interfaces and enums keep their base types.
			if (typeDeclaration.ClassType != ClassType.Class) return null;
			TypeReference baseType = typeDeclaration.Definition().BaseType;
			// Classes deriving from anything else already reach CLIObject through their base
			// chain.
			if (baseType.FullName != "System.Object") return null;

			AstType type = ActionScriptAstNodeBuilder.AstTypeFor(new MappedTypeReference("System", "CLIObject", baseType));
			var baseTypes = typeDeclaration.BaseTypes;
			// CLIObject must come first in the list, ahead of any interfaces, so it is read as the
			// base class.
			if (baseTypes.Count > 0) baseTypes.InsertBefore(baseTypes.First(), type);
			else baseTypes.Add(type);

			return null;
		}
	}
}
