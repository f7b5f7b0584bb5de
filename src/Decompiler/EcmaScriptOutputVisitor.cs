/*
 * Turns a syntax tree into source text as an abstract visitor that writes straight to the
 * CodeGenerator's writer and returns null from every visit. Every child goes through Visit, which
 * compares the child's own level (PrecedenceOf) with the level its slot in the parent demands
 * (RequiredPrecedenceOf), and wraps the child only when it binds looser. Names of identifiers and
 * member accesses are left to each derived printer through two abstract visits. Statement bodies
 * always get braces through WriteBody, whose open-ended form lets do-while, else, catch and
 * finally continue on the line of the closing brace.
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using cil2as.Decompiler.Ast;
using cil2as.Decompiler.Core;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler
{
	/// <summary>
	/// Prints a syntax tree in the syntax that ActionScript 3 and JavaScript share. Declared types
	/// go through WriteDeclaredType, so each language decides whether it writes them. Nodes that the
	/// pipeline should have erased (goto, lock, properties, ...) throw a not-supported error, which
	/// fails their type. Parentheses come from operator precedence, so a transform may nest
	/// expressions without adding parenthesized nodes.
	/// </summary>
	public abstract class EcmaScriptOutputVisitor : CodeGenerator, IAstVisitor<object, object>, RawTextExpression.Visitor,
		ObjectLiteralExpression.Visitor, ListLiteralExpression.Visitor, InExpression.Visitor, DeleteExpression.Visitor
	{
		/// <summary>
		/// Precedence levels, where a higher level binds tighter; binary operators fill levels 5 to
		/// 15 between Conditional and Unary. Example: a + b below a * has 14 against the required
		/// 15, so it is wrapped.
		/// </summary>
		const int Assignment = 3, Conditional = 4, Relational = 12, Unary = 17, Postfix = 18, Primary = 20;

		protected EcmaScriptOutputVisitor(IndentedTextWriter writer) : base(writer)
		{
		}

		protected EcmaScriptOutputVisitor(TextWriter writer) : base(writer)
		{
		}

		/// <summary>
		/// An expression whose operator binds looser than its place in the parent requires is
		/// written in parentheses.
		/// </summary>
		protected void Visit(AstNode node)
		{
			var expression = node as Expression;
			// Only expressions are ever wrapped; statements, types and declarations go straight
			// through. Children must be written through this method, because calling AcceptVisitor
			// directly skips the parentheses.
			var parenthesize = expression != null && PrecedenceOf(expression) < RequiredPrecedenceOf(expression);
			if (parenthesize) Write("(");
			node.AcceptVisitor(this, null);
			if (parenthesize) Write(")");
		}

		protected void Visit<T>(AstNodeCollection<T> nodes) where T : AstNode
		{
			// Writes the nodes back to back with no separator, for slots where each node ends its
			// own line, such as statements, members and case labels.
			foreach (var node in nodes) Visit(node);
		}

		protected void WriteType(AstType type)
		{
			Visit(type);
		}

		protected void WriteBlockOf(IEnumerable<AstNode> nodes, bool newLine)
		{
			BeginBlock();
			foreach (var node in nodes) Visit(node);
			EndBlock(newLine);
		}

		protected void WriteVariable(VariableInitializer variable, AstType type)
		{
			// Writes var, the name, whatever annotation the derived printer chooses, and then any
			// initializer; in the base printer the result is var x = 1.
			WriteDeclaration("var ", variable.Name, type);
			WriteInitializer(variable);
		}

		protected void WriteDeclaration(string keyword, string name, AstType type)
		{
			Write(keyword);
			Write(name);
			WriteDeclaredType(type);
		}

		protected void WriteInitializer(VariableInitializer variable)
		{
			// A missing initializer is NRefactory's null node, not null, so IsNull is the test,
			// and var x is left without " = ".
			if (variable.Initializer.IsNull) return;
			Write(" = ");
			Visit(variable.Initializer);
		}

		protected void WriteCommaSeparatedListOf(IEnumerable<AstNode> nodes)
		{
			// Items go through Visit, but an argument or element slot requires level 0, so no item
			// is ever wrapped there.
			WriteCommaSeparatedListOf(nodes, Visit);
		}

		protected void WriteParenthesizedCommaSeparatedListOf(IEnumerable<AstNode> nodes)
		{
			WriteParenthesizedCommaSeparatedListOf(nodes, Visit);
		}

		/// <summary>
		/// Writes function, the name, the parameters, the return annotation and the body, with no
		/// modifiers. VisitMethodDeclaration only forwards here, so overriding this method changes
		/// the form of every method.
		/// </summary>
		protected virtual void WriteMethodDeclaration(MethodDeclaration methodDeclaration)
		{
			WriteLine();
			Write("function " + methodDeclaration.Name);
			WriteParenthesizedCommaSeparatedListOf(methodDeclaration.Parameters);
			WriteDeclaredType(methodDeclaration.ReturnType);
			Write(" ");
			Visit(methodDeclaration.Body);
		}

		/// <summary>
		/// Writes nothing, so the base output carries no annotations at all, as JavaScript
		/// requires. Variables, parameters, return types and typed catch variables all pass through
		/// this hook.
		/// </summary>
		protected virtual void WriteDeclaredType(AstType type)
		{
		}

		static int PrecedenceOf(Expression expression)
		{
			var unary = expression as UnaryOperatorExpression;
			if (unary != null)
				return unary.Operator == UnaryOperatorType.PostIncrement || unary.Operator == UnaryOperatorType.PostDecrement ? Postfix : Unary;
			var binary = expression as BinaryOperatorExpression;
			if (binary != null) return PrecedenceOf(binary.Operator);
			// A number as a member's target needs parentheses too: (1).toString().
			var primitive = expression as PrimitiveExpression;
			// Strings, booleans and null fall through to Primary, so "s".length stays bare. A
			// negative number ranks as unary because its text starts with '-'; under a unary minus
			// this triggers the space in VisitUnaryOperatorExpression, giving - -1 rather than
			// --1.
			if (primitive != null && !(primitive.Value is string || primitive.Value is bool || primitive.Value == null))
				return Literal(primitive.Value).StartsWith("-") ? Unary : Postfix;
			if (expression is DeleteExpression) return Unary;
			// is, as and in share the comparison level 12 with <, > and the other operators that
			// PrecedenceOf(BinaryOperatorType) leaves to its default.
			if (expression is IsExpression || expression is AsExpression || expression is InExpression) return Relational;
			if (expression is ConditionalExpression) return Conditional;
			// An anonymous function ranks lowest, with assignment, so as a call target it is
			// wrapped: (function () {...})().
			if (expression is AssignmentExpression || expression is AnonymousMethodExpression) return Assignment;
			// Identifiers, member accesses, calls, casts written as T(x) and raw text all count as
			// primary and are never wrapped.
			return Primary;
		}

		static int PrecedenceOf(BinaryOperatorType op)
		{
			// Levels follow the usual JavaScript order: * / % at 15, + - at 14, shifts at 13,
			// comparisons at 12, equality at 11, then &, ^, |, &&, || and ?? from 10 down to 5.
			switch (op)
			{
				case BinaryOperatorType.Multiply:
				case BinaryOperatorType.Divide:
				case BinaryOperatorType.Modulus: return 15;
				case BinaryOperatorType.Add:
				case BinaryOperatorType.Subtract: return 14;
				case BinaryOperatorType.ShiftLeft:
				case BinaryOperatorType.ShiftRight: return 13;
				case BinaryOperatorType.Equality:
				case BinaryOperatorType.InEquality: return 11;
				case BinaryOperatorType.BitwiseAnd: return 10;
				case BinaryOperatorType.ExclusiveOr: return 9;
				case BinaryOperatorType.BitwiseOr: return 8;
				case BinaryOperatorType.ConditionalAnd: return 7;
				case BinaryOperatorType.ConditionalOr: return 6;
				case BinaryOperatorType.NullCoalescing: return 5;
				// Every operator not listed, including < <= > >=, lands on the comparison level.
				default: return Relational;
			}
		}

		/// <summary>
		/// Binary operators associate to the left, so a right operand of the same precedence keeps
		/// its parentheses: a - (b - c).
		/// </summary>
		static int RequiredPrecedenceOf(Expression expression)
		{
			var parent = expression.Parent;
			var role = expression.Role;
			// A target slot, as in x.f, f() or a[i], takes only primary expressions, so a + b
			// there becomes (a + b).f; every raw-text hole is held to the same rule.
			if (role == Roles.TargetExpression || parent is RawTextExpression) return Primary;
			if (parent is BinaryOperatorExpression || parent is InExpression)
				return PrecedenceOf((Expression) parent) + (role == BinaryOperatorExpression.RightRole ? 1 : 0);
			// A prefix operand needs the operator's own level: -(a + b) keeps its parentheses
			// since 14 < 17, while - -x needs none (17 against 17) and relies on the space written
			// by VisitUnaryOperatorExpression.
			if (parent is UnaryOperatorExpression || parent is DeleteExpression) return PrecedenceOf((Expression) parent);
			// The target of an assignment must be postfix or tighter, which wraps nearly anything
			// except a name or a member access. The value side accepts another assignment bare, so
			// a = b = c prints unchanged.
			if (parent is AssignmentExpression) return role == AssignmentExpression.LeftRole ? Postfix : Assignment;
			// The condition needs one level above conditional, so a nested conditional there is
			// wrapped, (p ? a : b) ? c : d, while one in either branch stays bare: p ? a : q ? b :
			// c.
			if (parent is ConditionalExpression) return role == Roles.Condition ? Conditional + 1 : Conditional;
			// An is or as operand needs the comparison level: a + b is T stays bare, and a == b is
			// T becomes (a == b) is T.
			if (parent is IsExpression || parent is AsExpression) return Relational;
			// Arguments, initializers, statement expressions, return values and the inside of a
			// ParenthesizedExpression accept anything, so nothing is added there and explicit
			// parentheses are never doubled.
			return 0;
		}

		static string Literal(object value)
		{
			// Every case formats with the invariant culture, so 1.5 is never written as 1,5 under
			// another locale.
			if (value == null) return "null";
			if (value is bool) return (bool) value ? "true" : "false";
			if (value is string) return Quote((string) value);
			// ActionScript has no character type: a char is its character code.
			if (value is char) return ((int) (char) value).ToString(CultureInfo.InvariantCulture);
			// The "R" format gives text that reads back as the same value: 0.1 is written 0.1, and
			// 1.0 / 3 is written with every digit needed.
			if (value is double) return ((double) value).ToString("R", CultureInfo.InvariantCulture);
			if (value is float) return ((float) value).ToString("R", CultureInfo.InvariantCulture);
			// Integers, decimals and any other value use their invariant ToString form; -5 becomes
			// -5, which PrecedenceOf then ranks as unary.
			return string.Format(CultureInfo.InvariantCulture, "{0}", value);
		}

		/// <summary>
		/// Everything outside printable ASCII is escaped, so the text survives any file encoding
		/// and JavaScript's line separators (U+2028, U+2029) cannot end the literal.
		/// </summary>
		static string Quote(string text)
		{
			var result = new StringBuilder("\"");
			foreach (var c in text)
			{
				switch (c)
				{
					case '"': result.Append("\\\""); break;
					case '\\': result.Append("\\\\"); break;
					case '\n': result.Append("\\n"); break;
					case '\r': result.Append("\\r"); break;
					case '\t': result.Append("\\t"); break;
					default:
						if (c < ' ' || c > '~') result.AppendFormat("\\u{0:x4}", (int) c);
						else result.Append(c);
						break;
				}
			}
			return result.Append('"').ToString();
		}

		/// <summary>
		/// A statement body always gets braces; with a continuation (" else", " while (") the
		/// closing brace is followed by it on the same line.
		/// </summary>
		void WriteBody(Statement body, string continuation = null)
		{
			Write(" ");
			BeginBlock();
			var block = body as BlockStatement;
			// The statements of a block go inside the single brace pair, so braces are never
			// doubled; any other statement gets a pair of its own.
			if (block != null) Visit(block.Statements);
			else Visit(body);
			if (continuation == null)
			{
				EndBlock();
				return;
			}
			// With a continuation the brace is closed by hand and the line stays open. do { ... }
			// while ( is finished by the caller with the condition and ");". An empty continuation
			// leaves the line open for catch and finally, and the caller must end it.
			Dedent();
			Write("}" + continuation);
		}

		/// <summary>
		/// The initializer and iterator statements of a for loop, without their semicolons.
		/// </summary>
		void WriteInline(IEnumerable<Statement> statements)
		{
			// At most one declaration statement is allowed here; SingleOrDefault throws when there
			// are two.
			var declaration = statements.OfType<VariableDeclarationStatement>().SingleOrDefault();
			if (declaration == null)
			{
				// Without a declaration every statement must be an expression statement: i = 0 and
				// j = 1 are written as i = 0, j = 1.
				WriteCommaSeparatedListOf(statements.Cast<ExpressionStatement>().Select(s => s.Expression));
				return;
			}
			// One var covers all the variables, and each one passes the declaration's type to
			// WriteDeclaredType: var i = 0, j = 1 in the base printer.
			Write("var ");
			WriteCommaSeparatedListOf(declaration.Variables, v =>
			{
				WriteDeclaration("", v.Name, declaration.Type);
				WriteInitializer(v);
			});
		}

		void WriteCall(string open, IEnumerable<AstNode> arguments, string close)
		{
			Write(open);
			WriteCommaSeparatedListOf(arguments);
			Write(close);
		}

		/// <summary>
		/// Never returns; the object return type only lets the one-line visitors use it as their
		/// result.
		/// </summary>
		static object Unsupported(AstNode node)
		{
			throw Errors.NotSupported(node);
		}

		public virtual object VisitAnonymousMethodExpression(AnonymousMethodExpression anonymousMethodExpression, object data)
		{
			Write("function ");
			WriteParenthesizedCommaSeparatedListOf(anonymousMethodExpression.Parameters);
			// The return type, when TypeAnonymousMethods has given one, is a Roles.Type child.
			var returnType = anonymousMethodExpression.GetChildByRole(Roles.Type);
			if (!returnType.IsNull) WriteDeclaredType(returnType);
			Write(" ");
			BeginBlock();
			Visit(anonymousMethodExpression.Body.Statements);
			// The closing brace does not end the line, so the function can sit inside an argument
			// list or before a call's parentheses.
			Dedent();
			Write("}");
			return null;
		}

		public virtual object VisitUndocumentedExpression(UndocumentedExpression node, object data) => Unsupported(node);

		public virtual object VisitArrayCreateExpression(ArrayCreateExpression arrayCreateExpression, object data)
		{
			// With an initializer the array is written as a literal, [1, 2]; otherwise the size
			// arguments go to the Array constructor, so new int[n] becomes new Array(n).
			if (!arrayCreateExpression.Initializer.IsNull) Visit(arrayCreateExpression.Initializer);
			else WriteCall("new Array(", arrayCreateExpression.Arguments, ")");
			return null;
		}

		public virtual object VisitArrayInitializerExpression(ArrayInitializerExpression arrayInitializerExpression, object data)
		{
			WriteCall("[", arrayInitializerExpression.Elements, "]");
			return null;
		}

		public virtual object VisitAsExpression(AsExpression asExpression, object data)
		{
			Visit(asExpression.Expression);
			Write(" as ");
			WriteType(asExpression.Type);
			return null;
		}

		public virtual object VisitAssignmentExpression(AssignmentExpression assignmentExpression, object data)
		{
			Visit(assignmentExpression.Left);
			// The C# token is written as it is, so compound forms such as += and <<= carry over
			// unchanged.
			Write(" " + AssignmentExpression.GetOperatorRole(assignmentExpression.Operator).Token + " ");
			Visit(assignmentExpression.Right);
			return null;
		}

		public virtual object VisitBaseReferenceExpression(BaseReferenceExpression baseReferenceExpression, object data)
		{
			Write("super");
			return null;
		}

		public virtual object VisitBinaryOperatorExpression(BinaryOperatorExpression binaryOperatorExpression, object data)
		{
			Visit(binaryOperatorExpression.Left);
			Write(" " + BinaryOperatorExpression.GetOperatorRole(binaryOperatorExpression.Operator).Token + " ");
			Visit(binaryOperatorExpression.Right);
			return null;
		}

		/// <summary>
		/// A cast is a call of the type, T(x): ActionScript converts or throws, as a C# cast does.
		/// </summary>
		public virtual object VisitCastExpression(CastExpression castExpression, object data)
		{
			WriteType(castExpression.Type);
			// The inner expression is never wrapped, because its slot accepts anything and the
			// call's parentheses already enclose it.
			Write("(");
			Visit(castExpression.Expression);
			Write(")");
			return null;
		}

		public virtual object VisitCheckedExpression(CheckedExpression checkedExpression, object data)
		{
			// The checked context leaves no trace; only the inner expression is written.
			Visit(checkedExpression.Expression);
			return null;
		}

		public virtual object VisitConditionalExpression(ConditionalExpression conditionalExpression, object data)
		{
			Visit(conditionalExpression.Condition);
			Write(" ? ");
			Visit(conditionalExpression.TrueExpression);
			Write(" : ");
			Visit(conditionalExpression.FalseExpression);
			return null;
		}

		public virtual object VisitDefaultValueExpression(DefaultValueExpression node, object data) => Unsupported(node);
		public virtual object VisitDirectionExpression(DirectionExpression node, object data) => Unsupported(node);

		public abstract object VisitIdentifierExpression(IdentifierExpression identifierExpression, object data);

		public virtual object VisitIndexerExpression(IndexerExpression indexerExpression, object data)
		{
			Visit(indexerExpression.Target);
			WriteCall("[", indexerExpression.Arguments, "]");
			return null;
		}

		public virtual object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
		{
			Visit(invocationExpression.Target);
			WriteCall("(", invocationExpression.Arguments, ")");
			return null;
		}

		public virtual object VisitIsExpression(IsExpression isExpression, object data)
		{
			Visit(isExpression.Expression);
			Write(" is ");
			WriteType(isExpression.Type);
			return null;
		}

		public virtual object VisitLambdaExpression(LambdaExpression node, object data) => Unsupported(node);

		public abstract object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data);

		/// <summary>
		/// A name that is no identifier (an explicit interface member's dotted name) is quoted.
		/// </summary>
		public virtual object VisitNamedArgumentExpression(NamedArgumentExpression namedArgumentExpression, object data)
		{
			var name = namedArgumentExpression.Name;
			// Identifier test: a letter, underscore or dollar sign, followed by word characters or
			// dollar signs, where .NET's \w also takes non-ASCII letters. count stays bare, while
			// IFoo.Bar becomes "IFoo.Bar".
			Write(Regex.IsMatch(name, @"^[A-Za-z_$][\w$]*$") ? name : Quote(name));
			Write(": ");
			Visit(namedArgumentExpression.Expression);
			return null;
		}

		public virtual object VisitNamedExpression(NamedExpression node, object data) => Unsupported(node);

		public virtual object VisitNullReferenceExpression(NullReferenceExpression nullReferenceExpression, object data)
		{
			Write("null");
			return null;
		}

		public virtual object VisitObjectCreateExpression(ObjectCreateExpression objectCreateExpression, object data)
		{
			// An object initializer, as in new T { X = 1 }, is not supported.
			if (!objectCreateExpression.Initializer.IsNull) return Unsupported(objectCreateExpression);
			Write("new ");
			WriteType(objectCreateExpression.Type);
			WriteCall("(", objectCreateExpression.Arguments, ")");
			return null;
		}

		public virtual object VisitAnonymousTypeCreateExpression(AnonymousTypeCreateExpression node, object data) => Unsupported(node);

		public virtual object VisitParenthesizedExpression(ParenthesizedExpression parenthesizedExpression, object data)
		{
			// Explicit parentheses are kept as written; the node ranks as primary and its inside
			// needs level 0, so the pair is never doubled.
			Write("(");
			Visit(parenthesizedExpression.Expression);
			Write(")");
			return null;
		}

		public virtual object VisitPointerReferenceExpression(PointerReferenceExpression node, object data) => Unsupported(node);

		public virtual object VisitPrimitiveExpression(PrimitiveExpression primitiveExpression, object data)
		{
			Write(Literal(primitiveExpression.Value));
			return null;
		}

		public virtual object VisitSizeOfExpression(SizeOfExpression node, object data) => Unsupported(node);
		public virtual object VisitStackAllocExpression(StackAllocExpression node, object data) => Unsupported(node);

		public virtual object VisitThisReferenceExpression(ThisReferenceExpression thisReferenceExpression, object data)
		{
			Write("this");
			return null;
		}

		/// <summary>
		/// The type's name is its class object in both languages.
		/// </summary>
		public virtual object VisitTypeOfExpression(TypeOfExpression typeOfExpression, object data)
		{
			WriteType(typeOfExpression.Type);
			return null;
		}

		public virtual object VisitTypeReferenceExpression(TypeReferenceExpression typeReferenceExpression, object data)
		{
			WriteType(typeReferenceExpression.Type);
			return null;
		}

		/// <summary>
		/// A space keeps "- -x" from reading as a decrement.
		/// </summary>
		public virtual object VisitUnaryOperatorExpression(UnaryOperatorExpression unaryOperatorExpression, object data)
		{
			var op = unaryOperatorExpression.Operator;
			var token = UnaryOperatorExpression.GetOperatorRole(op).Token;
			// A postfix operator follows its operand, which needs postfix level, so (a + b)++
			// keeps its parentheses.
			if (op == UnaryOperatorType.PostIncrement || op == UnaryOperatorType.PostDecrement)
			{
				Visit(unaryOperatorExpression.Expression);
				Write(token);
				return null;
			}
			if (op == UnaryOperatorType.Dereference || op == UnaryOperatorType.AddressOf || op == UnaryOperatorType.Await)
				return Unsupported(unaryOperatorExpression);
			Write(token);
			var operand = unaryOperatorExpression.Expression;
			// Only - and + can join with an operand's leading sign into -- or ++; !-x and ~-x are
			// written without the space.
			if ((op == UnaryOperatorType.Minus || op == UnaryOperatorType.Plus) && (PrecedenceOf(operand) == Unary)) Write(" ");
			Visit(operand);
			return null;
		}

		public virtual object VisitUncheckedExpression(UncheckedExpression uncheckedExpression, object data)
		{
			Visit(uncheckedExpression.Expression);
			return null;
		}

		public virtual object VisitQueryExpression(QueryExpression node, object data) => Unsupported(node);
		public virtual object VisitQueryContinuationClause(QueryContinuationClause node, object data) => Unsupported(node);
		public virtual object VisitQueryFromClause(QueryFromClause node, object data) => Unsupported(node);
		public virtual object VisitQueryLetClause(QueryLetClause node, object data) => Unsupported(node);
		public virtual object VisitQueryWhereClause(QueryWhereClause node, object data) => Unsupported(node);
		public virtual object VisitQueryJoinClause(QueryJoinClause node, object data) => Unsupported(node);
		public virtual object VisitQueryOrderClause(QueryOrderClause node, object data) => Unsupported(node);
		public virtual object VisitQueryOrdering(QueryOrdering node, object data) => Unsupported(node);
		public virtual object VisitQuerySelectClause(QuerySelectClause node, object data) => Unsupported(node);
		public virtual object VisitQueryGroupClause(QueryGroupClause node, object data) => Unsupported(node);
		public virtual object VisitAttribute(Attribute node, object data) => Unsupported(node);
		public virtual object VisitAttributeSection(AttributeSection node, object data) => Unsupported(node);
		public virtual object VisitDelegateDeclaration(DelegateDeclaration node, object data) => Unsupported(node);

		/// <summary>
		/// The global namespace is the unnamed package.
		/// </summary>
		public virtual object VisitNamespaceDeclaration(NamespaceDeclaration namespaceDeclaration, object data)
		{
			// Unnamed gives package {; named gives package a.b {.
			Write(string.IsNullOrEmpty(namespaceDeclaration.Name) ? "package " : "package " + namespaceDeclaration.Name + " ");
			WriteBlockOf(namespaceDeclaration.Members, true);
			return null;
		}

		public virtual object VisitTypeDeclaration(TypeDeclaration node, object data) => Unsupported(node);
		public virtual object VisitUsingAliasDeclaration(UsingAliasDeclaration node, object data) => Unsupported(node);

		public virtual object VisitUsingDeclaration(UsingDeclaration usingDeclaration, object data)
		{
			WriteLine("import {0};", usingDeclaration.Namespace);
			return null;
		}

		public virtual object VisitExternAliasDeclaration(ExternAliasDeclaration node, object data) => Unsupported(node);

		public virtual object VisitBlockStatement(BlockStatement blockStatement, object data)
		{
			WriteBlockOf(blockStatement.Statements, true);
			return null;
		}

		public virtual object VisitBreakStatement(BreakStatement breakStatement, object data)
		{
			WriteLine("break;");
			return null;
		}

		public virtual object VisitCheckedStatement(CheckedStatement checkedStatement, object data)
		{
			// A checked or unchecked block prints as its body block alone.
			Visit(checkedStatement.Body);
			return null;
		}

		public virtual object VisitContinueStatement(ContinueStatement continueStatement, object data)
		{
			WriteLine("continue;");
			return null;
		}

		public virtual object VisitDoWhileStatement(DoWhileStatement doWhileStatement, object data)
		{
			Write("do");
			// Output shape: do { ... } while (cond);, where the condition completes the line that
			// WriteBody left open.
			WriteBody(doWhileStatement.EmbeddedStatement, " while (");
			Visit(doWhileStatement.Condition);
			WriteLine(");");
			return null;
		}

		public virtual object VisitEmptyStatement(EmptyStatement emptyStatement, object data)
		{
			WriteLine(";");
			return null;
		}

		public virtual object VisitExpressionStatement(ExpressionStatement expressionStatement, object data)
		{
			Visit(expressionStatement.Expression);
			WriteLine(";");
			return null;
		}

		public virtual object VisitFixedStatement(FixedStatement node, object data) => Unsupported(node);
		public virtual object VisitForeachStatement(ForeachStatement node, object data) => Unsupported(node);

		public virtual object VisitForStatement(ForStatement forStatement, object data)
		{
			Write("for (");
			// Header shape: for (init; cond; iter), where an absent condition leaves its section
			// empty: for (i = 0; ; i++).
			WriteInline(forStatement.Initializers);
			Write("; ");
			if (!forStatement.Condition.IsNull) Visit(forStatement.Condition);
			Write("; ");
			WriteInline(forStatement.Iterators);
			Write(")");
			WriteBody(forStatement.EmbeddedStatement);
			return null;
		}

		public virtual object VisitGotoCaseStatement(GotoCaseStatement node, object data) => Unsupported(node);
		public virtual object VisitGotoDefaultStatement(GotoDefaultStatement node, object data) => Unsupported(node);
		public virtual object VisitGotoStatement(GotoStatement node, object data) => Unsupported(node);

		public virtual object VisitIfElseStatement(IfElseStatement ifElseStatement, object data)
		{
			Write("if (");
			Visit(ifElseStatement.Condition);
			Write(")");
			var falseStatement = ifElseStatement.FalseStatement;
			if (falseStatement.IsNull)
			{
				WriteBody(ifElseStatement.TrueStatement);
				return null;
			}
			WriteBody(ifElseStatement.TrueStatement, " else");
			// An else-if is written right after else instead of inside braces, so a chain stays
			// flat: } else if (b) {.
			if (falseStatement is IfElseStatement)
			{
				Write(" ");
				Visit(falseStatement);
			}
			else WriteBody(falseStatement);
			return null;
		}

		public virtual object VisitLabelStatement(LabelStatement labelStatement, object data)
		{
			WriteLine(labelStatement.Label + ":");
			return null;
		}

		public virtual object VisitLockStatement(LockStatement node, object data) => Unsupported(node);

		public virtual object VisitReturnStatement(ReturnStatement returnStatement, object data)
		{
			Write("return");
			if (!returnStatement.Expression.IsNull)
			{
				Write(" ");
				Visit(returnStatement.Expression);
			}
			WriteLine(";");
			return null;
		}

		public virtual object VisitSwitchStatement(SwitchStatement switchStatement, object data)
		{
			Write("switch (");
			Visit(switchStatement.Expression);
			Write(") ");
			// All sections share one brace pair; each section's case labels sit at the block's
			// indent, and its statements sit one level deeper.
			WriteBlockOf(switchStatement.SwitchSections, true);
			return null;
		}

		public virtual object VisitSwitchSection(SwitchSection switchSection, object data)
		{
			Visit(switchSection.CaseLabels);
			Indent();
			Visit(switchSection.Statements);
			Dedent();
			return null;
		}

		public virtual object VisitCaseLabel(CaseLabel caseLabel, object data)
		{
			// A null case expression marks the default section.
			if (caseLabel.Expression.IsNull) WriteLine("default:");
			else
			{
				Write("case ");
				Visit(caseLabel.Expression);
				WriteLine(":");
			}
			return null;
		}

		/// <summary>
		/// A rethrow ("throw;") throws the variable of its catch clause.
		/// </summary>
		public virtual object VisitThrowStatement(ThrowStatement throwStatement, object data)
		{
			Write("throw ");
			// Ancestors runs outward from the throw, so First finds the innermost catch; outside
			// any catch, First throws. CatchVariableOf names the variable exactly as
			// VisitCatchClause declared it, so the rethrow always refers to the caught value.
			if (throwStatement.Expression.IsNull) Write(CatchVariableOf(throwStatement.Ancestors.OfType<CatchClause>().First()));
			else Visit(throwStatement.Expression);
			WriteLine(";");
			return null;
		}

		static string CatchVariableOf(CatchClause catchClause)
		{
			// An unnamed catch is given $e, in the catch head and in every rethrow alike.
			return string.IsNullOrEmpty(catchClause.VariableName) ? "$e" : catchClause.VariableName;
		}

		public virtual object VisitTryCatchStatement(TryCatchStatement tryCatchStatement, object data)
		{
			Write("try");
			// The empty continuation keeps the closing brace's line open, so the clauses follow on
			// it: try { ... } catch ($e) { ... } finally { ... }.
			WriteBody(tryCatchStatement.TryBlock, "");
			foreach (var catchClause in tryCatchStatement.CatchClauses) Visit(catchClause);
			if (!tryCatchStatement.FinallyBlock.IsNull)
			{
				Write(" finally");
				WriteBody(tryCatchStatement.FinallyBlock, "");
			}
			// Ends the line that the last closing brace left open.
			WriteLine();
			return null;
		}

		/// <summary>
		/// ActionScript and JavaScript need a variable in every catch; an untyped one catches all.
		/// </summary>
		public virtual object VisitCatchClause(CatchClause catchClause, object data)
		{
			Write(" catch (" + CatchVariableOf(catchClause));
			// Only a typed catch passes through WriteDeclaredType; the base printer writes no
			// annotation in either case.
			if (!catchClause.Type.IsNull) WriteDeclaredType(catchClause.Type);
			Write(")");
			WriteBody(catchClause.Body, "");
			return null;
		}

		public virtual object VisitUncheckedStatement(UncheckedStatement uncheckedStatement, object data)
		{
			Visit(uncheckedStatement.Body);
			return null;
		}

		public virtual object VisitUnsafeStatement(UnsafeStatement node, object data) => Unsupported(node);
		public virtual object VisitUsingStatement(UsingStatement node, object data) => Unsupported(node);

		public virtual object VisitVariableDeclarationStatement(VariableDeclarationStatement variableDeclarationStatement, object data)
		{
			// Each variable becomes a statement of its own: int a = 1, b; gives var a = 1; and var
			// b;, both with the declared type.
			foreach (var variable in variableDeclarationStatement.Variables)
			{
				WriteVariable(variable, variableDeclarationStatement.Type);
				WriteLine(";");
			}
			return null;
		}

		public virtual object VisitWhileStatement(WhileStatement whileStatement, object data)
		{
			Write("while (");
			Visit(whileStatement.Condition);
			Write(")");
			WriteBody(whileStatement.EmbeddedStatement);
			return null;
		}

		public virtual object VisitYieldBreakStatement(YieldBreakStatement node, object data) => Unsupported(node);
		public virtual object VisitYieldReturnStatement(YieldReturnStatement node, object data) => Unsupported(node);
		public virtual object VisitAccessor(Accessor node, object data) => Unsupported(node);

		/// <summary>
		/// ActionScript constructors are public without saying so and have no return type, so the
		/// declaration reads as a function in both languages; the base constructor call becomes
		/// the body's first statement. The name is the class's, which transforms may have renamed.
		/// </summary>
		public virtual object VisitConstructorDeclaration(ConstructorDeclaration constructorDeclaration, object data)
		{
			if (constructorDeclaration.HasModifier(Modifiers.Static)) return Unsupported(constructorDeclaration);
			WriteLine();
			// The parent must be the TypeDeclaration itself, or the cast throws.
			Write("function " + ((TypeDeclaration) constructorDeclaration.Parent).Name);
			WriteParenthesizedCommaSeparatedListOf(constructorDeclaration.Parameters);
			Write(" ");
			BeginBlock();
			if (!constructorDeclaration.Initializer.IsNull) Visit(constructorDeclaration.Initializer);
			Visit(constructorDeclaration.Body.Statements);
			EndBlock();
			return null;
		}

		public virtual object VisitConstructorInitializer(ConstructorInitializer constructorInitializer, object data)
		{
			// Only a base call is written; chaining to another constructor of the same class with
			// this(...) is not supported.
			if (constructorInitializer.ConstructorInitializerType != ConstructorInitializerType.Base) return Unsupported(constructorInitializer);
			WriteCall("super(", constructorInitializer.Arguments, ")");
			WriteLine(";");
			return null;
		}

		public virtual object VisitDestructorDeclaration(DestructorDeclaration node, object data) => Unsupported(node);
		public virtual object VisitEnumMemberDeclaration(EnumMemberDeclaration node, object data) => Unsupported(node);
		public virtual object VisitEventDeclaration(EventDeclaration node, object data) => Unsupported(node);
		public virtual object VisitCustomEventDeclaration(CustomEventDeclaration node, object data) => Unsupported(node);
		public virtual object VisitFieldDeclaration(FieldDeclaration node, object data) => Unsupported(node);
		public virtual object VisitIndexerDeclaration(IndexerDeclaration node, object data) => Unsupported(node);

		public virtual object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			WriteMethodDeclaration(methodDeclaration);
			return null;
		}

		public virtual object VisitOperatorDeclaration(OperatorDeclaration node, object data) => Unsupported(node);

		public virtual object VisitParameterDeclaration(ParameterDeclaration parameterDeclaration, object data)
		{
			WriteDeclaration("", parameterDeclaration.Name, parameterDeclaration.Type);
			// With a default value the parameter is written as name = value, for example x = 0.
			if (parameterDeclaration.DefaultExpression.IsNull) return null;
			Write(" = ");
			Visit(parameterDeclaration.DefaultExpression);
			return null;
		}

		public virtual object VisitPropertyDeclaration(PropertyDeclaration node, object data) => Unsupported(node);
		/// <summary>
		/// Initializers are written by WriteVariable and WriteInline and are never visited, so
		/// visiting one directly is not supported.
		/// </summary>
		public virtual object VisitVariableInitializer(VariableInitializer node, object data) => Unsupported(node);
		public virtual object VisitFixedFieldDeclaration(FixedFieldDeclaration node, object data) => Unsupported(node);
		public virtual object VisitFixedVariableInitializer(FixedVariableInitializer node, object data) => Unsupported(node);

		public virtual object VisitSyntaxTree(SyntaxTree syntaxTree, object data)
		{
			Visit(syntaxTree.Members);
			return null;
		}

		/// <summary>
		/// Type arguments use ActionScript's Vector.&lt;T&gt; form.
		/// </summary>
		public virtual object VisitSimpleType(SimpleType simpleType, object data)
		{
			Write(simpleType.Identifier);
			WriteTypeArguments(simpleType.TypeArguments);
			return null;
		}

		protected virtual void WriteTypeArguments(AstNodeCollection<AstType> typeArguments)
		{
			// Several arguments are comma-separated: Map.<K, V>.
			if (typeArguments.Count > 0) WriteCall(".<", typeArguments, ">");
		}

		public virtual object VisitMemberType(MemberType memberType, object data)
		{
			// Outer.Inner.<T>: the target type first, then the member name, then the member's own
			// type arguments.
			WriteType(memberType.Target);
			Write("." + memberType.MemberName);
			WriteTypeArguments(memberType.TypeArguments);
			return null;
		}

		public virtual object VisitComposedType(ComposedType node, object data) => Unsupported(node);
		public virtual object VisitArraySpecifier(ArraySpecifier node, object data) => Unsupported(node);

		public virtual object VisitPrimitiveType(PrimitiveType primitiveType, object data)
		{
			Write(primitiveType.Keyword);
			return null;
		}

		/// <summary>
		/// Trivia writes nothing; all layout comes from the printer's own Write calls.
		/// </summary>
		public virtual object VisitComment(Comment node, object data) => null;
		public virtual object VisitNewLine(NewLineNode node, object data) => null;
		public virtual object VisitWhitespace(WhitespaceNode node, object data) => null;
		public virtual object VisitText(TextNode node, object data) => null;
		public virtual object VisitPreProcessorDirective(PreProcessorDirective node, object data) => null;
		public virtual object VisitDocumentationReference(DocumentationReference node, object data) => null;
		public virtual object VisitTypeParameterDeclaration(TypeParameterDeclaration node, object data) => Unsupported(node);
		public virtual object VisitConstraint(Constraint node, object data) => Unsupported(node);
		public virtual object VisitCSharpTokenNode(CSharpTokenNode node, object data) => null;

		public virtual object VisitIdentifier(Identifier identifier, object data)
		{
			Write(identifier.Name);
			return null;
		}

		public virtual object VisitPatternPlaceholder(AstNode node, ICSharpCode.NRefactory.PatternMatching.Pattern pattern, object data) => Unsupported(node);

		/// <summary>
		/// Each {n} in the text is replaced by the n-th argument, in parentheses unless it is a
		/// primary expression; other braces stay as written. The text itself is never put in
		/// parentheses, so text that holds an operator brings its own.
		/// </summary>
		public virtual void VisitRawTextExpression(RawTextExpression rawTextExpression)
		{
			// Trace: Math.max({0}, {1}) with the arguments a + b and c writes Math.max((a + b),
			// c). A hole may repeat, which writes its argument again; an index past the argument
			// list throws; an argument that no hole names is never written.
			var text = rawTextExpression.Text;
			var arguments = rawTextExpression.Arguments.ToList();
			var start = 0;
			foreach (Match hole in Regex.Matches(text, @"\{(\d+)\}"))
			{
				// The text between the previous hole and this one is copied unchanged, including
				// braces such as {x}.
				Write(text.Substring(start, hole.Index - start));
				Visit(arguments[int.Parse(hole.Groups[1].Value)]);
				start = hole.Index + hole.Length;
			}
			Write(text.Substring(start));
		}

		public virtual void VisitObjectLiteralExpression(ObjectLiteralExpression objectLiteralExpression)
		{
			WriteCall("{", objectLiteralExpression.Members, "}");
		}

		public virtual void VisitListLiteralExpression(ListLiteralExpression listLiteralExpression)
		{
			WriteCall("[", listLiteralExpression.Items, "]");
		}

		public virtual void VisitInExpression(InExpression inExpression)
		{
			// Both sides are wrapped like a comparison's operands: the left side needs level 12
			// and the right side needs 13.
			Visit(inExpression.Left);
			Write(" in ");
			Visit(inExpression.Right);
		}

		public virtual void VisitDeleteExpression(DeleteExpression deleteExpression)
		{
			// The operand needs unary level, so a member access stays bare: delete o.p.
			Write("delete ");
			Visit(deleteExpression.Expression);
		}
	}
}
