/*
 * Turns operator overloading into plain static calls in one depth-first pass, rewriting each
 * expression after its operands. The two tables map syntax operators to their op_ method names.
 * OperatorMethod then searches the operand types, and a cast's target type, for a static
 * special-name method of that name whose parameters accept the operands. It uses TypeInference to
 * find the operand types. When no method is found the expression is left unchanged, so built-in
 * arithmetic on primitives, strings and decimals stays as it is. Call builds the replacement as an
 * invocation on the declaring type, annotated with the method and its return type.
 */
using System.Collections.Generic;
using System.Linq;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// ActionScript has no operator overloading: operator declarations become static methods named
	/// after their op_ method (op_Addition, op_Implicit, ...), and each use of a user-defined operator
	/// (binary, unary, prefix ++/--, postfix ones as statements, or a cast with a user-defined
	/// conversion) becomes a call of that method on its declaring type: `++x` is
	/// `x = T.op_Increment(x)`. The operator is the one whose parameters accept the operand types;
	/// operators of string and decimal stay, as ActionScript has them natively.
	/// </summary>
	public class ReplaceOperatorsByMethods : DepthFirstAstTransform
	{
		/// <summary>
		/// Logical &amp;&amp; and || are not listed, so they are never rewritten here.
		/// </summary>
		static readonly Dictionary<BinaryOperatorType, string> _binaryOperators = new Dictionary<BinaryOperatorType, string>
			{
				{BinaryOperatorType.Add, "op_Addition"}, {BinaryOperatorType.Subtract, "op_Subtraction"},
				{BinaryOperatorType.Multiply, "op_Multiply"}, {BinaryOperatorType.Divide, "op_Division"},
				{BinaryOperatorType.Modulus, "op_Modulus"}, {BinaryOperatorType.BitwiseAnd, "op_BitwiseAnd"},
				{BinaryOperatorType.BitwiseOr, "op_BitwiseOr"}, {BinaryOperatorType.ExclusiveOr, "op_ExclusiveOr"},
				{BinaryOperatorType.ShiftLeft, "op_LeftShift"}, {BinaryOperatorType.ShiftRight, "op_RightShift"},
				{BinaryOperatorType.Equality, "op_Equality"}, {BinaryOperatorType.InEquality, "op_Inequality"},
				{BinaryOperatorType.LessThan, "op_LessThan"}, {BinaryOperatorType.GreaterThan, "op_GreaterThan"},
				{BinaryOperatorType.LessThanOrEqual, "op_LessThanOrEqual"}, {BinaryOperatorType.GreaterThanOrEqual, "op_GreaterThanOrEqual"}
			};

		/// <summary>
		/// Prefix and postfix forms share a method name; VisitUnaryOperatorExpression tells them
		/// apart.
		/// </summary>
		static readonly Dictionary<UnaryOperatorType, string> _unaryOperators = new Dictionary<UnaryOperatorType, string>
			{
				{UnaryOperatorType.Minus, "op_UnaryNegation"}, {UnaryOperatorType.Plus, "op_UnaryPlus"},
				{UnaryOperatorType.Not, "op_LogicalNot"}, {UnaryOperatorType.BitNot, "op_OnesComplement"},
				{UnaryOperatorType.Increment, "op_Increment"}, {UnaryOperatorType.PostIncrement, "op_Increment"},
				{UnaryOperatorType.Decrement, "op_Decrement"}, {UnaryOperatorType.PostDecrement, "op_Decrement"}
			};

		private readonly TypeInference _typeInference;

		public ReplaceOperatorsByMethods(TypeInference typeInference)
		{
			_typeInference = typeInference;
		}

		public override object VisitOperatorDeclaration(OperatorDeclaration operatorDeclaration, object data)
		{
			base.VisitOperatorDeclaration(operatorDeclaration, data);
			// The op_ name comes from the operator kind. Return type, body and parameters are
			// moved, not copied.
			var method = new MethodDeclaration
				{
					Name = OperatorDeclaration.GetName(operatorDeclaration.OperatorType),
					Modifiers = operatorDeclaration.Modifiers,
					ReturnType = operatorDeclaration.ReturnType.Detach(),
					Body = operatorDeclaration.Body.Detach()
				};
			method.Parameters.AddRange(operatorDeclaration.Parameters.DetachAll().ToArray());
			// Annotations of the operator, such as its MethodDefinition, carry over to the new
			// method.
			operatorDeclaration.ReplaceWith(method.WithAnnotations(operatorDeclaration));
			return null;
		}

		public override object VisitBinaryOperatorExpression(BinaryOperatorExpression expression, object data)
		{
			base.VisitBinaryOperatorExpression(expression, data);
			string name;
			// A null result from the search leaves the expression as it is.
			if (_binaryOperators.TryGetValue(expression.Operator, out name))
				ReplaceByCall(expression, OperatorMethod(name, null, expression.Left, expression.Right), expression.Left, expression.Right);
			return null;
		}

		public override object VisitUnaryOperatorExpression(UnaryOperatorExpression expression, object data)
		{
			base.VisitUnaryOperatorExpression(expression, data);
			string name;
			if (!_unaryOperators.TryGetValue(expression.Operator, out name)) return null;
			var method = OperatorMethod(name, null, expression.Expression);
			// When the operand type declares no matching operator, the built-in ++, - or ! stays.
			if (method == null) return null;
			// A postfix ++/-- used as a value matches neither branch below and stays as written.
			var postfix = expression.Operator == UnaryOperatorType.PostIncrement || expression.Operator == UnaryOperatorType.PostDecrement;
			// Operators other than ++/-- are replaced by a plain call: `-v` becomes
			// `T.op_UnaryNegation(v)`.
			if (!name.EndsWith("crement"))
				ReplaceByCall(expression, method, expression.Expression);
			else if (!postfix || expression.Parent is ExpressionStatement)
				// ++x, and x++ as a statement, is x = T.op_Increment(x).
				expression.ReplaceWith(expression.Expression.Clone().Assign(Call(method, expression.Expression.Detach())));
			return null;
		}

		public override object VisitCastExpression(CastExpression castExpression, object data)
		{
			base.VisitCastExpression(castExpression, data);
			// Any cast with a known target type is checked for an op_Explicit or op_Implicit on
			// the operand's or the target's type.
			var target = castExpression.Type.OptionalTypeReference();
			if (target != null)
				ReplaceByCall(castExpression, OperatorMethod("op_Explicit", target, castExpression.Expression), castExpression.Expression);
			return null;
		}

		static void ReplaceByCall(Expression expression, MethodDefinition method, params Expression[] operands)
		{
			// Operands are detached before the call is built, because they move into it.
			if (method != null) expression.ReplaceWith(Call(method, operands.DetachAll().ToArray()));
		}

		static Expression Call(MethodDefinition method, params Expression[] arguments)
		{
			// The call has the form `T.op_Name(args)`, made through a type reference to the
			// declaring type.
			return new TypeReferenceExpression(ActionScriptAstNodeBuilder.AstTypeFor(method.DeclaringType))
				.Invoke(method.Name, arguments)
				.WithAnnotation(method)
				.WithTypeInformation(method.ReturnType);
		}

		/// <summary>
		/// The operator declared by one of the operand types (or, for a conversion, the target type,
		/// where op_Implicit serves too) whose parameters accept the operands; as in C#, one that
		/// takes the operands' own types comes first.
		/// </summary>
		MethodDefinition OperatorMethod(string name, TypeReference returnType, params Expression[] operands)
		{
			// A type that TypeInference cannot find stays null. Accepts then lets only a null
			// literal match that parameter.
			var types = operands.Select(o => _typeInference.TypeOf(o)).ToArray();
			// For a binary or unary operator, returnType is null and is dropped by
			// IsUserDefinedOperatorHolder. Ordering counts the parameters whose type differs from
			// the operand's type. For a Vector operand and an int operand, op_Multiply(Vector,
			// int) scores 0 and op_Multiply(Vector, double) scores 1, so the exact match wins.
			return types.Concat(new[] { returnType })
				.Where(IsUserDefinedOperatorHolder)
				.SelectMany(t => t.CheckedResolve().Methods)
				.Where(m => m.IsStatic && m.IsSpecialName && (m.Name == name || returnType != null && m.Name == "op_Implicit") && m.Parameters.Count == operands.Length
									 && (returnType == null || m.ReturnType.FullName == returnType.FullName)
									 && operands.Select((o, i) => Accepts(m.Parameters[i].ParameterType, o, types[i])).All(a => a))
				.OrderBy(m => m.Parameters.Where((p, i) => types[i] == null || p.ParameterType.FullName != types[i].FullName).Count())
				.FirstOrDefault();
		}

		static bool IsUserDefinedOperatorHolder(TypeReference type)
		{
			// Only types that can carry user-defined op_ methods are searched. Primitives, string,
			// decimal, enums, delegates, arrays, by-ref types and generic parameters are skipped,
			// and a null type never qualifies.
			return type != null && !type.IsPrimitive && !type.IsGenericParameter && !type.IsArray && !type.IsByReference
				   && type.FullName != "System.String" && type.FullName != "System.Decimal" && type.IsAssignableTo("System.Object")
				   && !type.IsEnum() && !type.IsDelegate();
		}

		static bool Accepts(TypeReference parameterType, Expression operand, TypeReference operandType)
		{
			var literal = operand as PrimitiveExpression;
			// An operand of unknown type matches only when it is the null literal.
			if (operandType == null) return literal != null && literal.Value == null;
			// Otherwise a parameter accepts an assignable type, or any primitive number when the
			// parameter is also a primitive number, so an int operand meets a double parameter. It
			// also accepts the same generic type with other arguments, compared by element type.
			return operandType.IsAssignableTo(parameterType.FullName) || (operandType.IsPrimitiveNumber() && parameterType.IsPrimitiveNumber())
				   || parameterType.IsGenericInstance && operandType.GetElementType().FullName == parameterType.GetElementType().FullName;
		}
	}
}
