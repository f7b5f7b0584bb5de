using System.Collections.Generic;
using System.Linq;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// An ActionScript variable lives in its whole function, so the locals (variables, foreach and
	/// catch variables) that one function declares in different blocks under the same name get
	/// distinct names: the first keeps its name, the next ones get a number (i, i1, ...), which
	/// their uses within their block follow. Anonymous methods are functions of their own.
	/// </summary>
	public class UniquifyLocalVariables : DepthFirstAstTransform
	{
		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			Uniquify(methodDeclaration);
			return base.VisitMethodDeclaration(methodDeclaration, data);
		}

		public override object VisitConstructorDeclaration(ConstructorDeclaration constructorDeclaration, object data)
		{
			Uniquify(constructorDeclaration);
			return base.VisitConstructorDeclaration(constructorDeclaration, data);
		}

		public override object VisitAccessor(Accessor accessor, object data)
		{
			Uniquify(accessor);
			return base.VisitAccessor(accessor, data);
		}

		public override object VisitAnonymousMethodExpression(AnonymousMethodExpression anonymousMethodExpression, object data)
		{
			Uniquify(anonymousMethodExpression);
			return base.VisitAnonymousMethodExpression(anonymousMethodExpression, data);
		}

		static void Uniquify(AstNode function)
		{
			var declarations = function.Descendants.Where(n => FunctionOf(n) == function).Select(LocalDeclaredBy).Where(d => d != null).ToList();
			var seen = new HashSet<string>(function.Children.OfType<ParameterDeclaration>().Select(p => p.Name));
			var member = function.EnclosingOrDefault<EntityDeclaration>() ?? function;
			var taken = new HashSet<string>(member.Descendants<IdentifierExpression>().Select(i => i.Identifier).Concat(declarations.Select(d => d.Name)));
			foreach (var declaration in declarations.Where(d => !seen.Add(d.Name)))
			{
				var name = Enumerable.Range(1, int.MaxValue).Select(n => declaration.Name + n).First(n => !taken.Contains(n));
				taken.Add(name);
				foreach (var identifier in declaration.Scope.Descendants<IdentifierExpression>().Where(i => i.Identifier == declaration.Name && i.TypeArguments.Count == 0))
					identifier.Identifier = name;
				declaration.Identifier.Name = name;
			}
		}

		internal static AstNode FunctionOf(AstNode node)
		{
			return node.Ancestors.FirstOrDefault(a => a is AnonymousMethodExpression || a is LambdaExpression || a is EntityDeclaration);
		}

		class Local
		{
			public Identifier Identifier;
			public AstNode Scope;
			public string Name { get { return Identifier.Name; } }
		}

		/// <summary>
		/// The name a node declares and the node its uses are within: the block (or the whole switch,
		/// or the for statement) of a variable, the foreach or catch clause of their variable.
		/// </summary>
		static Local LocalDeclaredBy(AstNode node)
		{
			var variable = node as VariableInitializer;
			if (variable != null && variable.Parent is VariableDeclarationStatement)
			{
				var scope = variable.Parent.Parent;
				return new Local { Identifier = variable.NameToken, Scope = scope is SwitchSection ? scope.Parent : scope };
			}
			var foreachStatement = node as ForeachStatement;
			if (foreachStatement != null) return new Local { Identifier = foreachStatement.VariableNameToken, Scope = foreachStatement };
			var catchClause = node as CatchClause;
			return catchClause != null && !string.IsNullOrEmpty(catchClause.VariableName) ? new Local { Identifier = catchClause.VariableNameToken, Scope = catchClause } : null;
		}
	}
}
