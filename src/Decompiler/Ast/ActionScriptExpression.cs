using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Ast
{
	/// <summary>
	/// Base of the ActionScript expression nodes, which no NRefactory visitor knows: a visitor that
	/// implements the node's own Visitor interface is handed the node; any other walks its children.
	/// </summary>
	public abstract class ActionScriptExpression : Expression
	{
		/// <summary>
		/// Hands the node to the visitor when it implements the node's Visitor interface.
		/// </summary>
		protected abstract bool Accept(object visitor);

		/// <summary>
		/// Any other visitor takes the node as a placeholder named by its class: a depth-first one
		/// walks its children, and NRefactory's C# printer (ToString, as in an error message) starts
		/// the node and prints the name in its place, where walking the children unstarted would
		/// fail its assertion and end the process.
		/// </summary>
		public override void AcceptVisitor(IAstVisitor visitor)
		{
			if (!Accept(visitor)) visitor.VisitPatternPlaceholder(this, new ICSharpCode.NRefactory.PatternMatching.AnyNode(GetType().Name));
		}

		public override T AcceptVisitor<T>(IAstVisitor<T> visitor)
		{
			if (!Accept(visitor)) foreach (var child in Children) child.AcceptVisitor(visitor);
			return default(T);
		}

		public override S AcceptVisitor<T, S>(IAstVisitor<T, S> visitor, T data)
		{
			if (!Accept(visitor)) foreach (var child in Children) child.AcceptVisitor(visitor, data);
			return default(S);
		}
	}
}
