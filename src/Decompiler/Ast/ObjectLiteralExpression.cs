/*
 * Syntax-tree node for an object literal whose members are NamedArgumentExpression children under
 * its own MemberRole. EcmaScriptOutputVisitor writes each member as name: value and quotes a name
 * that is not an identifier.
 */
using System.Collections.Generic;
using ICSharpCode.NRefactory;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.PatternMatching;

namespace cil2as.Decompiler.Ast
{
	/// <summary>
	/// An object literal, {a: x, b: y}; each member is a named argument.
	/// </summary>
	public class ObjectLiteralExpression : ActionScriptExpression
	{
		public interface Visitor
		{
			void VisitObjectLiteralExpression(ObjectLiteralExpression objectLiteralExpression);
		}

		/// <summary>
		/// Members are found by this role alone, so a child added under any other role does not
		/// appear among Members.
		/// </summary>
		public static readonly Role<NamedArgumentExpression> MemberRole = new Role<NamedArgumentExpression>("Member");

		public ObjectLiteralExpression(IEnumerable<NamedArgumentExpression> members)
		{
			Members.AddRange(members);
		}

		public AstNodeCollection<NamedArgumentExpression> Members
		{
			get { return GetChildrenByRole(MemberRole); }
		}

		protected override bool Accept(object visitor)
		{
			var v = visitor as Visitor;
			if (v != null) v.VisitObjectLiteralExpression(this);
			return v != null;
		}

		protected override bool DoMatch(AstNode other, Match match)
		{
			var o = other as ObjectLiteralExpression;
			// Members are compared in order, starting from the first child of each node.
			return o != null && Pattern.DoMatchCollection(MemberRole, FirstChild, o.FirstChild, match);
		}
	}
}
