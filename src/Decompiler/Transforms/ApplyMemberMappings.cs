using System.Collections.Generic;
using System.Linq;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Rewrites references to base class library members that ActionScript has built in under
	/// another name: s.Length becomes s.length, Math.Sqrt(x) Math.sqrt(x), Console.WriteLine(s)
	/// trace(s). Only members whose ActionScript counterpart means the same are in the table. A
	/// rewritten reference loses its OriginalMethod, so MangleMethodNames leaves the new name alone.
	/// </summary>
	public class ApplyMemberMappings : DepthFirstAstTransform
	{
		/// <summary>
		/// "Type::Member" (all overloads) or "Type::Member(parameter types)" to "name" (an instance
		/// member), "Class.name" (a static member of a built-in class) or, for a static member,
		/// "name" (a top-level function).
		/// </summary>
		private static readonly Dictionary<string, string> Mappings = new Dictionary<string, string>
		{
			// ActionScript 3.0 reference, top-level String class: length, toUpperCase, toLowerCase,
			// indexOf(val, startIndex), lastIndexOf(val), substr(startIndex, len).
			{"System.String::Length", "length"},
			{"System.String::ToUpper()", "toUpperCase"},
			{"System.String::ToLower()", "toLowerCase"},
			{"System.String::IndexOf(System.String)", "indexOf"},
			{"System.String::IndexOf(System.String,System.Int32)", "indexOf"},
			{"System.String::LastIndexOf(System.String)", "lastIndexOf"},
			{"System.String::Substring(System.Int32)", "substr"},
			{"System.String::Substring(System.Int32,System.Int32)", "substr"},
			// ActionScript 3.0 reference, top-level Math class. Round is left out: Math.round rounds
			// halves up, System.Math.Round to even.
			{"System.Math::Abs", "Math.abs"}, {"System.Math::Sqrt", "Math.sqrt"}, {"System.Math::Pow", "Math.pow"},
			{"System.Math::Exp", "Math.exp"}, {"System.Math::Log(System.Double)", "Math.log"},
			{"System.Math::Floor", "Math.floor"}, {"System.Math::Ceiling", "Math.ceil"},
			{"System.Math::Max", "Math.max"}, {"System.Math::Min", "Math.min"},
			{"System.Math::Sin", "Math.sin"}, {"System.Math::Cos", "Math.cos"}, {"System.Math::Tan", "Math.tan"},
			{"System.Math::Asin", "Math.asin"}, {"System.Math::Acos", "Math.acos"}, {"System.Math::Atan", "Math.atan"},
			{"System.Math::Atan2", "Math.atan2"}, {"System.Math::PI", "Math.PI"}, {"System.Math::E", "Math.E"},
			// ActionScript 3.0 reference, top-level function trace(... arguments).
			{"System.Console::WriteLine(System.String)", "trace"},
			{"System.Console::WriteLine(System.Object)", "trace"}
		};

		public override object VisitInvocationExpression(InvocationExpression invocation, object data)
		{
			base.VisitInvocationExpression(invocation, data);
			var method = invocation.Annotation<MethodReference>();
			var target = invocation.Target as MemberReferenceExpression;
			if (method == null || target == null) return null;
			var isGetter = method.Name.StartsWith("get_") && method.Parameters.Count == 0;
			var mapping = MappingFor(method.DeclaringType, isGetter ? method.Name.Substring(4) : method.Name, method.Parameters.Select(p => p.ParameterType));
			if (mapping == null) return null;
			invocation.RemoveAnnotations<OriginalMethod>();
			if (!method.HasThis && !mapping.Contains("."))
			{
				invocation.Target = new IdentifierExpression(mapping);
				return null;
			}
			Apply(target, mapping);
			if (isGetter) invocation.ReplaceWith(target.Detach());
			return null;
		}

		public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReference, object data)
		{
			base.VisitMemberReferenceExpression(memberReference, data);
			if (memberReference.Parent is InvocationExpression && memberReference.Role == Roles.TargetExpression) return null;
			var member = (MemberReference) memberReference.Annotation<PropertyDefinition>() ?? memberReference.Annotation<FieldReference>();
			var mapping = member == null ? null : MappingFor(member.DeclaringType, member.Name, null);
			if (mapping != null) Apply(memberReference, mapping);
			return null;
		}

		private static void Apply(MemberReferenceExpression reference, string mapping)
		{
			reference.RemoveAnnotations<OriginalMethod>();
			var dot = mapping.IndexOf('.');
			if (dot > 0) reference.Target = new TypeReferenceExpression(new PrimitiveType(mapping.Substring(0, dot)));
			reference.MemberName = mapping.Substring(dot + 1);
		}

		private static string MappingFor(TypeReference declaringType, string name, IEnumerable<TypeReference> parameterTypes)
		{
			var member = declaringType.FullName + "::" + name;
			string mapping;
			if (parameterTypes != null && Mappings.TryGetValue(member + "(" + string.Join(",", parameterTypes.Select(t => t.FullName)) + ")", out mapping)) return mapping;
			return Mappings.TryGetValue(member, out mapping) ? mapping : null;
		}
	}
}
