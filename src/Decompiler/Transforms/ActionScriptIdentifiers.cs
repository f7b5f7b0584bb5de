using System.Collections.Generic;
using System.Text.RegularExpressions;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Names as ActionScript needs them.
	/// </summary>
	public static class ActionScriptIdentifiers
	{
		/// <summary>
		/// The top-level classes of ActionScript 3; a member of the same name would hide them.
		/// </summary>
		static readonly HashSet<string> BuiltinTypeNames = new HashSet<string>
		{
			"ArgumentError", "arguments", "Array", "Boolean", "Class", "Date", "DefinitionError", "Error", "EvalError",
			"Function", "int", "JSON", "Math", "Namespace", "Number", "Object", "QName", "RangeError", "ReferenceError",
			"RegExp", "SecurityError", "String", "SyntaxError", "TypeError", "uint", "URIError", "Vector", "VerifyError",
			"XML", "XMLList"
		};

		/// <summary>
		/// The class name a type gets in the output: the generic arity becomes $N (List`1 gives
		/// List$1), a nested type is prefixed with its enclosing types' names and '_' (Outer_Inner),
		/// and any character that an identifier cannot hold (from compiler-generated names such as
		/// &lt;&gt;c__DisplayClass1) becomes '_'.
		/// </summary>
		public static string ValidActionScriptClassNameFor(TypeReference type)
		{
			var name = type.Name.Replace('`', '$');
			if (type.DeclaringType != null) name = ValidActionScriptClassNameFor(type.DeclaringType) + "_" + name;
			return Regex.Replace(name, @"[^\w$]", "_");
		}

		public static bool IsBuiltinTypeName(string name)
		{
			return BuiltinTypeNames.Contains(name);
		}
	}
}
