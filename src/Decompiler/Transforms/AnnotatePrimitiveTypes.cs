using System;
using System.Collections.Generic;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Gives every primitive type keyword (int, string, bool, object, void, ...) that has no type
	/// reference the corlib TypeReference of the module being converted, so that the type-driven
	/// transforms (TypeInference, EraseArrays, OptimizeCasts) see it like any other type.
	/// </summary>
	public class AnnotatePrimitiveTypes : DepthFirstAstTransform
	{
		static readonly Dictionary<string, Func<TypeSystem, TypeReference>> _keywords = new Dictionary<string, Func<TypeSystem, TypeReference>>
			{
				{"object", ts => ts.Object}, {"void", ts => ts.Void}, {"bool", ts => ts.Boolean}, {"char", ts => ts.Char},
				{"sbyte", ts => ts.SByte}, {"byte", ts => ts.Byte}, {"short", ts => ts.Int16}, {"ushort", ts => ts.UInt16},
				{"int", ts => ts.Int32}, {"uint", ts => ts.UInt32}, {"long", ts => ts.Int64}, {"ulong", ts => ts.UInt64},
				{"float", ts => ts.Single}, {"double", ts => ts.Double}, {"string", ts => ts.String},
				{"decimal", ts => new TypeReference("System", "Decimal", ts.Object.Module, ts.Corlib, true)}
			};

		public override object VisitPrimitiveType(PrimitiveType primitiveType, object data)
		{
			Func<TypeSystem, TypeReference> type;
			if (primitiveType.OptionalTypeReference() != null || !_keywords.TryGetValue(primitiveType.Keyword, out type))
				return null;
			var declaration = primitiveType.EnclosingOrDefault<TypeDeclaration>();
			var definition = declaration != null ? declaration.Definition() : null;
			if (definition != null)
				primitiveType.AddAnnotation(type(definition.Module.TypeSystem));
			return null;
		}
	}
}
