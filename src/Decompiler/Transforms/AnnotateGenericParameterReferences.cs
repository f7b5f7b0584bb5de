using System.Linq;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Makes every type reference to a generic parameter (a SimpleType such as T) carry the
	/// GenericParameter declared by the enclosing method or type, with its position and
	/// constraints, so that EraseGenerics knows what to erase it to.
	/// </summary>
	public class AnnotateGenericParameterReferences : DepthFirstAstTransform
	{
		public override object VisitSimpleType(SimpleType simpleType, object data)
		{
			base.VisitSimpleType(simpleType, data);
			if (simpleType.TypeArguments.Count > 0) return null;

			var parameter = GenericParameterNamed(simpleType.Identifier, simpleType);
			if (parameter == null) return null;

			foreach (var annotation in simpleType.Annotations.OfType<TypeReference>().ToList())
				simpleType.RemoveAnnotations(annotation.GetType());
			simpleType.AddAnnotation(parameter);
			return null;
		}

		/// <summary>
		/// A method's own parameters hide those of its types; inner types hide outer ones.
		/// </summary>
		static GenericParameter GenericParameterNamed(string name, AstNode reference)
		{
			foreach (var ancestor in reference.Ancestors)
			{
				var provider = ancestor is TypeDeclaration
					? (IGenericParameterProvider) ((TypeDeclaration) ancestor).Definition()
					: ancestor is EntityDeclaration ? ancestor.Annotation<MethodDefinition>() : null;
				if (provider == null || !provider.HasGenericParameters) continue;
				var parameter = provider.GenericParameters.FirstOrDefault(p => p.Name == name);
				if (parameter != null) return parameter;
			}
			return null;
		}
	}
}
