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

		public override void AcceptVisitor(IAstVisitor visitor)
		{
			if (!Accept(visitor)) foreach (var child in Children) child.AcceptVisitor(visitor);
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
