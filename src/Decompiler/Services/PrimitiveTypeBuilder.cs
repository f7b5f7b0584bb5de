using System.Linq;
using cil2as.Configuration;
using cil2as.Decompiler.Transforms;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Services
{
	/// <summary>
	/// Builds a new keyword type node on each call, annotated with the corlib TypeReference of the
	/// converted modules, so type inference and the type predicates work on it.
	/// </summary>
	public class PrimitiveTypeBuilder
	{
		private readonly IMemberDefinitionProvider _memberDefinitionProvider;
		private TypeSystem _typeSystem;

		public PrimitiveTypeBuilder(IMemberDefinitionProvider memberDefinitionProvider)
		{
			_memberDefinitionProvider = memberDefinitionProvider;
		}

		/// <summary>
		/// The corlib types as the converted modules reference them; read when first needed, when
		/// a type is being converted.
		/// </summary>
		public TypeSystem TypeSystem
		{
			get { return _typeSystem ?? (_typeSystem = _memberDefinitionProvider.Types.First().Module.TypeSystem); }
		}

		public AstType Int() { return ActionScriptAstNodeBuilder.AstTypeFor(TypeSystem.Int32); }
		public AstType String() { return ActionScriptAstNodeBuilder.AstTypeFor(TypeSystem.String); }
		public AstType Void() { return ActionScriptAstNodeBuilder.AstTypeFor(TypeSystem.Void); }
		public AstType Single() { return ActionScriptAstNodeBuilder.AstTypeFor(TypeSystem.Single); }
	}
}
