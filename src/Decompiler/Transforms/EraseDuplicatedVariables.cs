using System.Collections.Generic;
using System.Linq;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// An ActionScript variable belongs to its whole function, and declaring it twice is an error.
	/// In each function (nested anonymous functions apart) the first declaration of a name stays; a
	/// later one becomes an assignment of its initializer, or goes when it has none.
	/// </summary>
	public class EraseDuplicatedVariables : DepthFirstAstTransform
	{
		public override object VisitBlockStatement(BlockStatement blockStatement, object data)
		{
			if (blockStatement.Role == Roles.Body) EraseDuplicatesIn(blockStatement);
			return base.VisitBlockStatement(blockStatement, data);
		}

		private static void EraseDuplicatesIn(BlockStatement body)
		{
			var function = body.Parent;
			var declared = new HashSet<string>();
			var declarations = body.Descendants.OfType<VariableDeclarationStatement>().Where(d => UniquifyLocalVariables.FunctionOf(d) == function).ToList();
			foreach (var declaration in declarations)
			{
				var duplicates = declaration.Variables.Where(v => !declared.Add(v.Name)).ToList();
				if (duplicates.Count == 0) continue;

				// Each variable of the statement becomes its own statement, in order, so that the
				// initializers still run in the order they were written.
				var role = (ICSharpCode.NRefactory.Role<Statement>) declaration.Role;
				foreach (var variable in declaration.Variables.ToList())
				{
					Statement replacement = !duplicates.Contains(variable)
						? new VariableDeclarationStatement { Modifiers = declaration.Modifiers, Type = declaration.Type.Clone(), Variables = { variable.Detach() } }
						: variable.Initializer.IsNull ? null : variable.Name.ToIdentifier().WithAnnotations(variable).Assign(variable.Initializer.Detach()).ToStatement();
					if (replacement != null) declaration.Parent.InsertChildBefore(declaration, replacement.WithAnnotations(declaration), role);
				}
				declaration.Remove();
			}
		}
	}
}
