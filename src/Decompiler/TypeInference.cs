/*
 * Works out the static type of a syntax node by checking its annotations in a fixed order, then,
 * for nodes without them, deriving the type from the node's children. TypeOf(Expression) tries
 * TypeInformation, ILVariable, FieldReference, PropertyDefinition and, for calls only,
 * MethodReference. It then falls through node-kind rules that recurse into operands, hands binary
 * operators to their own overload and literals to LiteralTypeOf. Types for bool, string and the
 * numbers come from the PrimitiveTypeBuilder's TypeSystem, and null means that no rule applied.
 */
using System;
using cil2as.Decompiler.Services;
using cil2as.Extensions;
using ICSharpCode.Decompiler.Ast;
using ICSharpCode.Decompiler.ILAst;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler
{
	/// <summary>
	/// The static type of an expression, read from the annotations that the decompiler and the
	/// transforms attach (TypeInformation, ILVariable, member references, AstType references), with a
	/// rule for each node that transforms create without them; null when unknown.
	/// </summary>
	public class TypeInference
	{
		/// <summary>
		/// Only its TypeSystem is used: the module's references to bool, string and the numeric
		/// primitives returned below.
		/// </summary>
		private readonly PrimitiveTypeBuilder _primitiveTypeBuilder;

		public TypeInference(PrimitiveTypeBuilder primitiveTypeBuilder)
		{
			_primitiveTypeBuilder = primitiveTypeBuilder;
		}

		public TypeReference TypeOf(Expression expression)
		{
			var information = expression.Annotation<TypeInformation>();
			// An inferred type wins over every other annotation. A TypeInformation whose
			// InferredType is null is ignored, and the search goes on.
			if (information != null && information.InferredType != null) return information.InferredType;
			var variable = expression.Annotation<ILVariable>();
			if (variable != null) return variable.Type;
			var field = expression.Annotation<FieldReference>();
			if (field != null) return field.FieldType;
			var property = expression.Annotation<PropertyDefinition>();
			if (property != null) return property.PropertyType;
			var method = expression.Annotation<MethodReference>();
			// Limited to invocations because other nodes also carry a MethodReference and do not
			// evaluate to its return type; the this.Changed target of an event += carries
			// add_Changed.
			if (method != null && expression is InvocationExpression) return method.ReturnType;
			if (expression is ParenthesizedExpression) return TypeOf(((ParenthesizedExpression) expression).Expression);
			// Cast, as and new take whatever TypeReference OptionalTypeReference finds on the
			// written type, which may be null.
			if (expression is CastExpression) return ((CastExpression) expression).Type.OptionalTypeReference();
			if (expression is AsExpression) return ((AsExpression) expression).Type.OptionalTypeReference();
			if (expression is ObjectCreateExpression) return ((ObjectCreateExpression) expression).Type.OptionalTypeReference();
			// This also covers compound assignments: x += 1 has x's type.
			if (expression is AssignmentExpression) return TypeOf(((AssignmentExpression) expression).Left);
			// The false branch is used only when the true branch yields null. In c ? null : s, the
			// null literal gives null, so s's type is returned.
			if (expression is ConditionalExpression) return TypeOf(((ConditionalExpression) expression).TrueExpression) ?? TypeOf(((ConditionalExpression) expression).FalseExpression);
			if (expression is IsExpression) return _primitiveTypeBuilder.TypeSystem.Boolean;
			// Gives the enclosing TypeDefinition, so inside C<T> it is the open definition. It is
			// null when no enclosing declaration or annotation is found.
			if (expression is ThisReferenceExpression) return expression.EnclosingOrDefault<TypeDeclaration>()?.Definition();
			if (expression is IndexerExpression)
			{
				// Only array targets of any rank are handled. An indexer on any other type, such
				// as a list, yields null unless an annotation above matched first.
				var array = TypeOf(((IndexerExpression) expression).Target) as ArrayType;
				return array != null ? array.ElementType : null;
			}
			if (expression is UnaryOperatorExpression)
			{
				var unary = (UnaryOperatorExpression) expression;
				// Every operator but ! keeps its operand's type, so -x and ~x have x's type.
				return unary.Operator == UnaryOperatorType.Not ? _primitiveTypeBuilder.TypeSystem.Boolean : TypeOf(unary.Expression);
			}
			if (expression is BinaryOperatorExpression) return TypeOf((BinaryOperatorExpression) expression);
			var literal = expression as PrimitiveExpression;
			return literal != null ? LiteralTypeOf(literal.Value) : null;
		}

		/// <summary>
		/// Comparisons and logical operators give bool, an addition with a string operand gives
		/// string; otherwise the operands' type, left first.
		/// </summary>
		TypeReference TypeOf(BinaryOperatorExpression binary)
		{
			var types = _primitiveTypeBuilder.TypeSystem;
			switch (binary.Operator)
			{
				// These operators always yield bool, so the operands are never examined.
				case BinaryOperatorType.Equality: case BinaryOperatorType.InEquality:
				case BinaryOperatorType.LessThan: case BinaryOperatorType.LessThanOrEqual:
				case BinaryOperatorType.GreaterThan: case BinaryOperatorType.GreaterThanOrEqual:
				case BinaryOperatorType.ConditionalAnd: case BinaryOperatorType.ConditionalOr:
					return types.Boolean;
			}
			var left = TypeOf(binary.Left);
			var right = TypeOf(binary.Right);
			// "n=" + 5 gives String even though the right side is Int32.
			if (binary.Operator == BinaryOperatorType.Add && (IsString(left) || IsString(right))) return types.String;
			// The left type wins when known. If the left operand has no type, the right one's is
			// used, and the result is null when neither is known.
			return left ?? right;
		}

		static bool IsString(TypeReference type)
		{
			return type != null && type.MetadataType == MetadataType.String;
		}

		TypeReference LiteralTypeOf(object value)
		{
			if (value == null) return null;
			var types = _primitiveTypeBuilder.TypeSystem;
			// Dispatch is on the boxed value's runtime type: 1L gives Int64 and 'a' gives Char.
			// Decimal and any other type yield null.
			switch (Type.GetTypeCode(value.GetType()))
			{
				case TypeCode.Boolean: return types.Boolean;
				case TypeCode.Char: return types.Char;
				case TypeCode.SByte: return types.SByte;
				case TypeCode.Byte: return types.Byte;
				case TypeCode.Int16: return types.Int16;
				case TypeCode.UInt16: return types.UInt16;
				case TypeCode.Int32: return types.Int32;
				case TypeCode.UInt32: return types.UInt32;
				case TypeCode.Int64: return types.Int64;
				case TypeCode.UInt64: return types.UInt64;
				case TypeCode.Single: return types.Single;
				case TypeCode.Double: return types.Double;
				case TypeCode.String: return types.String;
			}
			return null;
		}

		public bool IsPrimitiveNumber(AstType type)
		{
			var typeReference = type.OptionalTypeReference();
			// False when the written type carries no TypeReference.
			return typeReference != null && typeReference.IsPrimitiveNumber();
		}
	}
}
