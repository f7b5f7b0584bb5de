using System.Linq;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Gives back its default section to a switch whose default code the decompiler left after it:
	/// when a switch without default (or whose default only jumps to the label right after it) is
	/// followed in its block by statements that run only when no case matched, or after the one case
	/// that breaks out, those statements become the default section, and that case is moved
	/// in front of it, falling through into it.
	/// </summary>
	public class RecoverSwitchDefaultCase : DepthFirstAstTransform
	{
		public override object VisitSwitchStatement(SwitchStatement switchStatement, object data)
		{
			base.VisitSwitchStatement(switchStatement, data);
			if (!(switchStatement.Parent is BlockStatement)) return null;

			var label = switchStatement.NextSibling as LabelStatement;
			var defaultSection = switchStatement.SwitchSections.SingleOrDefault(s => s.CaseLabels.Any(l => l.Expression.IsNull));
			if (defaultSection != null && !(defaultSection.CaseLabels.Count == 1 && defaultSection.Statements.Count == 1 && IsJumpPast(defaultSection.Statements.First(), label)))
				return null;

			// The moved statements must not hold labels, nor breaks that the switch would catch.
			var following = switchStatement.Parent.Children.OfType<Statement>().SkipWhile(s => s != switchStatement).Skip(1).Where(s => s != label).ToArray();
			if (following.Length == 0 || following.Any(s => s.DescendantsAndSelf.Any(n => n is LabelStatement || n is BreakStatement && !IsWithin(TargetOf(n), s))))
				return null;

			// Apart from the default, at most one case may reach them, by a final jump past the switch.
			var sections = switchStatement.SwitchSections.Where(s => s != defaultSection).ToList();
			var reaching = sections.Where(s => !EndsInJumpElsewhere(s, label)).ToList();
			if (reaching.Count > 1 || reaching.Any(s => !IsJumpPast(s.Statements.LastOrDefault(), label))
				|| sections.Any(s => s.Descendants<BreakStatement>().Any(b => TargetOf(b) == switchStatement && b != s.Statements.Last())))
				return null;
			if (label != null && (switchStatement.EnclosingOrDefault<EntityDeclaration>() ?? switchStatement.Parent).Descendants<GotoStatement>()
				.Any(g => g.Label == label.Label && !(g.Parent is SwitchSection && g.Parent.Parent == switchStatement && g.NextSibling == null)))
				return null;

			if (defaultSection != null) defaultSection.Remove();
			if (label != null) label.Remove();
			// The reaching case goes last, without its jump, so that it falls through into the default.
			foreach (var section in reaching)
			{
				section.Statements.Last().Remove();
				switchStatement.SwitchSections.Add(section.Detach());
			}
			var recovered = new SwitchSection();
			recovered.CaseLabels.Add(new CaseLabel());
			recovered.Statements.AddRange(following.DetachAll());
			switchStatement.SwitchSections.Add(recovered);
			return null;
		}

		static bool IsJumpPast(Statement statement, LabelStatement label)
		{
			var jump = statement as GotoStatement;
			return statement is BreakStatement || (jump != null && label != null && jump.Label == label.Label);
		}

		static bool EndsInJumpElsewhere(SwitchSection section, LabelStatement label)
		{
			var last = section.Statements.LastOrDefault();
			return (last is ReturnStatement || last is ThrowStatement || last is ContinueStatement || last is GotoStatement) && !IsJumpPast(last, label);
		}

		/// <summary>
		/// The loop or switch that a break leaves, null outside any.
		/// </summary>
		static AstNode TargetOf(AstNode breakStatement)
		{
			return breakStatement.Ancestors.FirstOrDefault(a => a is SwitchStatement || a is ForStatement || a is WhileStatement || a is DoWhileStatement || a is ForeachStatement);
		}

		static bool IsWithin(AstNode node, AstNode container)
		{
			return node != null && (node == container || node.Ancestors.Contains(container));
		}
	}
}
