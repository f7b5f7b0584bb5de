/*
 * Builds up NRefactory block statements by prepending a statement or expression, appending a
 * sequence of statements or an assignment, and testing for no statements. An expression to prepend
 * is first wrapped as an ExpressionStatement through ToStatement.
 */
using System.Collections.Generic;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Extensions
{
    internal static class BlockStatementExtensions
    {
        public static void InsertFirst(this BlockStatement block, Expression expression)
        {
            block.InsertFirst(expression.ToStatement());
        }

        public static void InsertFirst(this BlockStatement block, Statement statement)
        {
            var firstStatement = block.FirstChild;
            // With no first child there is no anchor for InsertChildBefore, so the statement is
            // appended instead.
            if (firstStatement != null)
                block.InsertChildBefore(firstStatement, statement, BlockStatement.StatementRole);
            else
                block.Add(statement);
        }

        public static bool IsEmpty(this BlockStatement block)
        {
            return block.Statements.Count == 0;
        }

        public static BlockStatement WithStatements(this BlockStatement	block, IEnumerable<Statement> statements)
        {
            // Changes the block itself and returns the same instance, so the call can be used
            // inline.
            block.AddRange(statements);
            return block;
        }

        public static void AddRange(this BlockStatement block, IEnumerable<Statement> statements)
        {
            foreach (var statement in statements) block.Add(statement);
        }

        public static void AddAssignment(this BlockStatement block, Expression left, Expression right)
        {
            block.Add(new AssignmentExpression(left, right));
        }
    }
}
