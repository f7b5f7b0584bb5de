/*
 * Fluent builders for NRefactory expressions and statements: each method wraps its operands in a
 * new operator, assignment, conditional, return, literal or identifier node, so calls chain, as in
 * x.Plus(1).LessThan(y). CastTo maps a Cecil type to an ActionScript AstType and tags the result
 * with that Cecil type. IsBeingAssignedTo and IsIncrementOrDecrement inspect existing nodes
 * instead of building new ones.
 */
using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler.Transforms;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Extensions
{
    internal static class ExpressionExtensions
    {
        public static Expression CastTo(this Expression self, TypeReference type)
        {
            // Casts to the AstType returned by ActionScriptAstNodeBuilder.AstTypeFor, then
            // attaches the Cecil type to the resulting expression through WithTypeInformation.
            return self.CastTo(ActionScriptAstNodeBuilder.AstTypeFor(type)).WithTypeInformation(type);
        }

        public static Statement ToStatement(this Expression self)
        {
            return new ExpressionStatement(self);
        }

        public static Expression Conditional(this Expression condition, Expression trueValue, Expression falseValue)
        {
            return new ConditionalExpression(condition, trueValue, falseValue);
        }

        public static Expression ToExpression(this object value)
        {
            // Any object becomes a literal node, so 3.ToExpression() yields the literal 3.
            return new PrimitiveExpression(value);
        }

        public static Expression Equal(this Expression lhs, Expression rhs)
        {
            return new BinaryOperatorExpression(lhs, BinaryOperatorType.Equality, rhs);
        }

        public static Expression NotEqual(this Expression lhs, Expression rhs)
        {
            return new BinaryOperatorExpression(lhs, BinaryOperatorType.InEquality, rhs);
        }

        public static Expression Plus(this Expression lhs, int value)
        {
            // Adding zero returns lhs itself and builds no node: x.Plus(0) is x, while x.Plus(2)
            // is x + 2.
            return value == 0 ? lhs : lhs.Plus(value.ToExpression());
        }

        public static Expression Plus(this Expression lhs, Expression rhs)
        {
            return new BinaryOperatorExpression(lhs, BinaryOperatorType.Add, rhs);
        }

        public static Expression Times(this Expression lhs, Expression rhs)
        {
            return new BinaryOperatorExpression(lhs, BinaryOperatorType.Multiply, rhs);
        }

        public static BinaryOperatorExpression Minus(this Expression lhs, int rhs)
        {
            // Unlike Plus, subtracting zero still builds a node, so x.Minus(0) gives x - 0.
            return lhs.Minus(rhs.ToExpression());
        }

        public static BinaryOperatorExpression Minus(this Expression lhs, Expression expression)
        {
            return new BinaryOperatorExpression(lhs, BinaryOperatorType.Subtract, expression);
        }

        public static Expression LessThan(this Expression lhs, Expression rhs)
        {
            return new BinaryOperatorExpression(lhs, BinaryOperatorType.LessThan, rhs);
        }

        public static Expression GreaterThan(this Expression lhs, int value)
        {
            // Only this int overload is public; the Expression overload below is private.
            return lhs.GreaterThan(value.ToExpression());
        }

        private static Expression GreaterThan(this Expression lhs, Expression rhs)
        {
            return new BinaryOperatorExpression(lhs, BinaryOperatorType.GreaterThan, rhs);
        }

        public static Expression PostIncrement(this Expression expression)
        {
            return new UnaryOperatorExpression(UnaryOperatorType.PostIncrement, expression);
        }

        public static Expression Assign(this Expression lhs, Expression rhs)
        {
            return new AssignmentExpression(lhs, rhs);
        }

        public static Expression PlusAssign(this Expression lhs, Expression rhs)
        {
            return new AssignmentExpression(lhs, AssignmentOperatorType.Add, rhs);
        }

        public static Expression Sum(this IEnumerable<Expression> expressions)
        {
            // Folds left, so a, b, c gives (a + b) + c; a single item is returned as is, and an
            // empty sequence makes Aggregate throw InvalidOperationException.
            return expressions.Aggregate((a, b) => a.Plus(b));
        }

        public static Statement Return(this Expression expression)
        {
            return new ReturnStatement(expression);
        }

        public static IdentifierExpression ToIdentifier(this string identifier)
        {
            return new IdentifierExpression(identifier);
        }

        public static bool IsBeingAssignedTo(this Expression expression)
        {
            // Both the role and the parent type must match, so the left side of any
            // AssignmentExpression counts, compound forms such as += included, while its right
            // side does not.
            return expression.Role == AssignmentExpression.LeftRole && expression.Parent is AssignmentExpression;
        }

        public static bool IsIncrementOrDecrement(this AstNode node)
        {
            var unary = node as UnaryOperatorExpression;
            // Covers prefix and postfix ++ and --; other unary operators and nodes that are not
            // unary give false.
            return unary != null && new[] { UnaryOperatorType.Increment, UnaryOperatorType.Decrement, UnaryOperatorType.PostIncrement, UnaryOperatorType.PostDecrement }.Contains(unary.Operator);
        }
    }
}
