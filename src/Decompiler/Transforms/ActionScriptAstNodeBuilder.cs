using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler.Ast;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Builds the AST nodes for types and statements that the transforms insert. Every type node
	/// carries its TypeReference annotation; the runtime classes (CLIArrayFactory, CLIArray,
	/// CLIObjectArray, CLIByteArray, Type, Enum) live in the System package beside CLIObject and
	/// have no metadata, so they get a fake TypeReference.
	/// </summary>
	public static class ActionScriptAstNodeBuilder
	{
		/// <summary>
		/// Annotation marking a synthetic type as an interface (a fake reference cannot resolve).
		/// </summary>
		public class SyntheticInterface
		{
		}

		static readonly Dictionary<MetadataType, string> Keywords = new Dictionary<MetadataType, string>
		{
			{MetadataType.Void, "void"}, {MetadataType.Boolean, "bool"}, {MetadataType.Char, "char"},
			{MetadataType.SByte, "sbyte"}, {MetadataType.Byte, "byte"}, {MetadataType.Int16, "short"},
			{MetadataType.UInt16, "ushort"}, {MetadataType.Int32, "int"}, {MetadataType.UInt32, "uint"},
			{MetadataType.Int64, "long"}, {MetadataType.UInt64, "ulong"}, {MetadataType.Single, "float"},
			{MetadataType.Double, "double"}, {MetadataType.String, "string"}, {MetadataType.Object, "object"}
		};

		/// <summary>
		/// C# shapes as the decompiler writes them: keywords for the built-in types, ComposedType
		/// for arrays, MemberType for nested types, SimpleType (with type arguments) otherwise.
		/// </summary>
		public static AstType AstTypeFor(TypeReference type)
		{
			var byReference = type as ByReferenceType;
			if (byReference != null) return AstTypeFor(byReference.ElementType);
			AstType result;
			string keyword;
			var array = type as ArrayType;
			if (array != null)
				result = new ComposedType {BaseType = AstTypeFor(array.ElementType), ArraySpecifiers = {new ArraySpecifier(array.Rank)}};
			else if (!type.IsGenericInstance && Keywords.TryGetValue(type.MetadataType, out keyword))
				result = new PrimitiveType(keyword);
			else
			{
				var arguments = type.IsGenericInstance ? ((GenericInstanceType) type).GenericArguments.Select(AstTypeFor) : Enumerable.Empty<AstType>();
				var name = type.IsGenericParameter ? type.Name : type.SimpleName();
				result = type.DeclaringType != null && !type.IsGenericParameter
					? new MemberType(AstTypeFor(type.DeclaringType), name, arguments)
					: (AstType) new SimpleType(name, arguments);
			}
			return result.WithAnnotation(type);
		}

		public static AstType AstTypeFor(string @namespace, string name, bool isInterface)
		{
			var type = new SimpleType(name).WithAnnotation(new TypeReference(@namespace, name, null, null));
			return isInterface ? type.WithAnnotation(new SyntheticInterface()) : type;
		}

		/// <summary>
		/// throw new Error(message), with Error as the ActionScript top-level class.
		/// </summary>
		public static ThrowStatement ThrowError(Expression message = null)
		{
			var error = new ObjectCreateExpression(new PrimitiveType("Error"));
			if (message != null) error.Arguments.Add(message);
			return new ThrowStatement(error);
		}

		public static AstType SystemType()
		{
			return AstTypeFor("System", "Type", false);
		}

		public static AstType SystemEnum()
		{
			return AstTypeFor("System", "Enum", false);
		}

		public static AstType CLIObjectArray()
		{
			return AstTypeFor("System", "CLIObjectArray", false);
		}

		public static AstType CLIByteArray()
		{
			return AstTypeFor("System", "CLIByteArray", false);
		}

		public static AstType CLIArrayFactory()
		{
			return AstTypeFor("System", "CLIArrayFactory", false);
		}

		public static AstType CLIArray()
		{
			return AstTypeFor("System", "CLIArray", false);
		}

		public static Expression ArrayLiteralWith(IEnumerable<Expression> elements)
		{
			return new ListLiteralExpression(elements);
		}

		public static MethodDeclaration NewPublicMethod(string name, AstType parameterType, string parameterName, BlockStatement body, AstType returnType)
		{
			return new MethodDeclaration
			{
				Name = name,
				Modifiers = Modifiers.Public,
				Parameters = {new ParameterDeclaration(parameterType, parameterName)},
				Body = body,
				ReturnType = returnType
			};
		}
	}
}
