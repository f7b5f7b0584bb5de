/*
 * Gives methods names that stay distinct once overloads and inherited members share one flat
 * namespace. Declarations, member references and identifiers that resolve to a method are renamed.
 * The new name joins the declaring type's name, the method name with a generic-arity suffix, and
 * the parameter type names. Methods exempt from mangling keep their names. These are not-renamed
 * methods, simple property accessors of sealed types, System.Math members, the module entry point,
 * and delegate members.
 */
using System;
using System.Linq;
using System.Reflection;
using ICSharpCode.NRefactory;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	class MangleMethodNames : DepthFirstAstTransform
	{
		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, Object data)
		{
			base.VisitMethodDeclaration(methodDeclaration, data);
			Mangle(methodDeclaration, mangled => methodDeclaration.Name = mangled);
			return null;
		}

		public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, Object data)
		{
			base.VisitMemberReferenceExpression(memberReferenceExpression, data);
			Mangle(memberReferenceExpression, mangled => memberReferenceExpression.MemberName = mangled);
			return null;
		}

		public override object VisitIdentifierExpression(IdentifierExpression identifierExpression, Object data)
		{
			Mangle(identifierExpression, mangled => identifierExpression.Identifier = mangled);
			return null;
		}

		private static void Mangle(AbstractAnnotatable methodRef, Action<string> renameTo)
		{
			var method = OriginalMethod.For(methodRef);
			if (method == null)
			{
				return;
			}

			if (!RequiresMangling(method))
			{
				return;
			}

			renameTo(MangledNameFor(method));
		}

		private static string MangledNameFor(MethodDefinition method)
		{
			// An extension method is named after the type of its first parameter, the extended
			// type, rather than the static class it is declared in.
			var declaringType = IsExtensionMethod(method) ? method.Parameters.First().ParameterType.CheckedResolve() : method.DeclaringType;
			// ToString on System.Object or a primitive maps straight to "toString", so the result
			// carries no type prefix or parameter suffix.
			if (method.Name == "ToString" && IsSystemObjectOrPrimitive(declaringType))
			{
				return "toString";
			}
			var name = UniqueNameFor(method);
			// Non-extension methods of value types keep the unqualified unique name, e.g.
			// "Equals_Point". Everything else is prefixed, e.g. "Bar_Foo_Int32".
			if (declaringType.IsValueType && !IsExtensionMethod(method))
			{
				return name;
			}
			return MappedNameOf(declaringType) + "_" + name;
		}

		private static bool IsExtensionMethod(MethodDefinition method)
		{
			return method.HasCustomAttribute("System.Runtime.CompilerServices.ExtensionAttribute")||
				method.HasCustomAttribute("Boo.Lang.ExtensionAttribute");
		}

		private static bool IsSystemObjectOrPrimitive(TypeDefinition declaringType)
		{
			return Corlib.IsSystemObject(declaringType) || declaringType.IsPrimitive;
		}

		private static string MappedNameOf(TypeReference declaringType)
		{
			// Both array types and System.Array share the prefix "CLIArray".
			if (declaringType.IsArray || Corlib.IsSystemArray(declaringType))
			{
				return "CLIArray";
			}
			return declaringType.Name;
		}

		private static bool RequiresMangling(MethodDefinition method)
		{
			if (IsNotRenamed(method)
				|| IsSimplePropertyAccessorOfSealedType(method)
				|| Corlib.IsSystemMath(method.DeclaringType)
			    || IsEntryPoint(method)
			    || method.DeclaringType.IsDelegate())
			{
				return false;
			}

			return true;
		}

		private static bool IsSimplePropertyAccessorOfSealedType(MethodDefinition method)
		{
			return method.DeclaringType.IsSealed && method.IsSimplePropertyAccessor();
		}

		private static bool IsEntryPoint(MethodDefinition method)
		{
			return method.DeclaringType.Module.EntryPoint == method;
		}

		private static bool IsNotRenamed(MethodDefinition method)
		{
			return AttributePredicates.IsNotRenamed(method);
		}

		private static string UniqueNameFor(MethodDefinition method)
		{
			var sb = new System.Text.StringBuilder()
				.Append(method.IsConstructor ? "Constructor" : NameErasure.ErasedGenericNameFor(method, OriginalNameOf(method)));
			if (method.HasParameters && !method.IsSimpleSetter()) // a setter keeps its getter's name
			{
				var parameterTypes = method.ParameterTypes();
				if (IsExtensionMethod(method))
				{
					parameterTypes= parameterTypes.Skip(1);
				}
				// Parameter type names are joined with "_", skipping an extension method's "this"
				// parameter. For example, Foo(int, string[]) becomes "Foo_Int32_StringArray", and
				// a getter and setter of property Name both stay "Name".
				sb.Append("_").Append(parameterTypes.Select(MangledParameterTypeName).SeparatedList("_"));
			}
			if (method.IsConversionOperator())
			{
				// Conversion operators can differ only in return type, so that type is appended as
				// well.
				sb.Append("_").Append(MangledParameterTypeName(method.ReturnType));
			}
			return sb.ToString();
		}

		private static string MangledParameterTypeName(TypeReference type)
		{
			// Element types recurse, so int[][] becomes "Int32ArrayArray" and ref int becomes
			// "Int32Ref".
			if (type.IsArray)
			{
				return MangledElementTypeName(type) + "Array";
			}
			if (type.IsByReference)
			{
				return MangledElementTypeName(type) + "Ref";
			}
			return MappedNameOf(type);
		}

		private static string MangledElementTypeName(TypeReference type)
		{
			return MangledParameterTypeName(type.GetElementType());
		}

		private static string OriginalNameOf(MethodDefinition method)
		{
			return method.IsSimplePropertyAccessor() ? method.PropertyName() : method.Name;
		}
	}
}
