using System.Linq;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Puts `override` exactly on the class methods (accessors included) that ActionScript sees as
	/// overriding: those for which a base class has an instance method of the same OriginalMethod,
	/// hence of the same ActionScript name. Interface implementations that override nothing lose
	/// it, as do static methods (a struct's class extends System.ValueType, ConvertStructs). `new`
	/// goes: a hiding member has an OriginalMethod of its own, so MangleMethodNames gives it a name
	/// of its own.
	/// </summary>
	public class FixOverrideModifiers : DepthFirstAstTransform
	{
		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			var type = typeDeclaration.Definition();
			if (type != null && !type.IsInterface)
				foreach (var method in typeDeclaration.Members.OfType<MethodDeclaration>())
					Fix(method, type);
			return base.VisitTypeDeclaration(typeDeclaration, data);
		}

		static void Fix(MethodDeclaration methodDeclaration, TypeDefinition type)
		{
			var original = OriginalMethod.For(methodDeclaration);
			if (original == null) return;
			methodDeclaration.RemoveModifier(Modifiers.New | Modifiers.Override);
			var definition = methodDeclaration.Definition();
			if (methodDeclaration.IsStatic()) return;
			var overrides = AnnotateOriginalMethodReferences.BaseClassesOf(type)
				.SelectMany(b => b.Item2.Methods)
				.Any(m => !m.IsStatic && m != definition && m.Name == original.Name && AnnotateOriginalMethodReferences.OriginalOf(m) == original);
			if (overrides) methodDeclaration.AddModifier(Modifiers.Override);
		}
	}
}
