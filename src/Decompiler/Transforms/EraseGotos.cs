using System.Linq;
using cil2as.Decompiler.Ast;
using cil2as.Decompiler.Core;
using cil2as.Extensions;
using ICSharpCode.NRefactory;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Replaces the gotos and labels the decompiler leaves by labelled statements: the statements
	/// that a forward goto skips are wrapped in a labelled block that the goto leaves with
	/// "break label", and the statements that a backward goto repeats become a labelled
	/// "while (true) { ...; break; }" that the goto restarts with "continue label". A goto into a
	/// block that does not enclose it cannot be restructured and fails the type; a label that no
	/// goto targets is dropped.
	/// </summary>
	public class EraseGotos : DepthFirstAstTransform
	{
		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			foreach (var label in typeDeclaration.Descendants.OfType<LabelStatement>().ToList())
				Erase(label);
			return null;
		}

		private static void Erase(LabelStatement label)
		{
			var function = UniquifyLocalVariables.FunctionOf(label);
			var gotos = function.Descendants.OfType<GotoStatement>().Where(g => g.Label == label.Label && UniquifyLocalVariables.FunctionOf(g) == function).ToList();
			var role = (Role<Statement>) label.Role;
			var parent = label.Parent;
			var siblings = parent.GetChildrenByRole(role).ToList();
			var at = siblings.IndexOf(label);
			// The statement of the label's block that holds each goto; -1 when the goto is outside
			// that block.
			var sources = gotos.Select(g => siblings.IndexOf(g.Ancestors.OfType<Statement>().FirstOrDefault(s => s.Parent == parent && s.Role == role))).ToList();
			if (sources.Contains(-1))
				throw Errors.NotSupported(gotos[sources.IndexOf(-1)], "goto " + label.Label + " jumps into a block that does not enclose it");
			if (sources.Any(s => s < at) && sources.Any(s => s > at))
				throw Errors.NotSupported(label, "label " + label.Label + " is reached by gotos from before and after it");

			label.Remove();
			if (gotos.Count == 0) return;

			Statement labelled;
			string jump;
			if (sources[0] < at)
			{
				var block = new BlockStatement();
				parent.InsertChildBefore(siblings[sources.Min()], block, role);
				foreach (var statement in siblings.Skip(sources.Min()).Take(at - sources.Min())) block.Add(statement.Detach());
				labelled = block;
				jump = "break";
			}
			else
			{
				var body = new BlockStatement();
				var loop = new WhileStatement { Condition = new PrimitiveExpression(true), EmbeddedStatement = body };
				parent.InsertChildBefore(siblings[at + 1], loop, role);
				foreach (var statement in siblings.Skip(at + 1).Take(sources.Max() - at)) body.Add(statement.Detach());
				RetargetEscapingJumps(loop);
				body.Add(new BreakStatement());
				labelled = loop;
				jump = "continue";
			}
			parent.InsertChildBefore(labelled, label, role);
			foreach (var @goto in gotos) @goto.ReplaceWith(Jump(jump, label.Label));
		}

		/// <summary>
		/// An unlabelled break or continue moved into the new loop would now leave that loop, so it
		/// names the statement it left before.
		/// </summary>
		private static void RetargetEscapingJumps(WhileStatement loop)
		{
			var jumps = loop.EmbeddedStatement.Descendants.Where(n => n is BreakStatement || n is ContinueStatement).Cast<Statement>();
			foreach (var jump in jumps.Where(j => TargetOf(j, j is BreakStatement) == loop).ToList())
			{
				var target = TargetOf(loop, jump is BreakStatement);
				var name = target.EnclosingOrDefault<EntityDeclaration>().UniqueName();
				target.Parent.InsertChildBefore(target, new LabelStatement { Label = name }, (Role<Statement>) target.Role);
				jump.ReplaceWith(Jump(jump is BreakStatement ? "break" : "continue", name));
			}
		}

		private static Statement TargetOf(AstNode node, bool isBreak)
		{
			var function = UniquifyLocalVariables.FunctionOf(node);
			return node.Ancestors.TakeWhile(n => n != function).OfType<Statement>().FirstOrDefault(s =>
				s is WhileStatement || s is DoWhileStatement || s is ForStatement || s is ForeachStatement || (isBreak && s is SwitchStatement));
		}

		private static Statement Jump(string kind, string label)
		{
			return new ExpressionStatement(new RawTextExpression(kind + " " + label, Enumerable.Empty<Expression>()));
		}
	}
}
