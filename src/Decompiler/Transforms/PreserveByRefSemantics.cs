using System.Collections.Generic;
using System.Linq;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// ActionScript passes every argument by value, so ref and out go through holder objects read
	/// and written through ".value" (ByRefMemberReferenceBuilder): a ref or out parameter receives
	/// the holder; a local that is passed by reference lives in a holder for its whole scope, so
	/// the callee's writes are seen at once; any other argument (field, element) is passed in a
	/// temporary holder whose value is stored back after the statement.
	/// </summary>
	public class PreserveByRefSemantics : DepthFirstAstTransform
	{
		public override object VisitMethodDeclaration(MethodDeclaration methodDeclaration, object data)
		{
			Preserve(methodDeclaration, methodDeclaration.Parameters, methodDeclaration.Body);
			return null;
		}

		public override object VisitConstructorDeclaration(ConstructorDeclaration constructorDeclaration, object data)
		{
			Preserve(constructorDeclaration, constructorDeclaration.Parameters, constructorDeclaration.Body);
			return null;
		}

		private static void Preserve(EntityDeclaration function, IEnumerable<ParameterDeclaration> parameters, BlockStatement body)
		{
			// Name of each variable that becomes a holder, with the type of the value it holds.
			var holders = new Dictionary<string, TypeReference>();
			foreach (var parameter in parameters.Where(p => p.ParameterModifier == ParameterModifier.Ref || p.ParameterModifier == ParameterModifier.Out))
			{
				var definition = parameter.Definition();
				holders[parameter.Name] = definition != null ? definition.ParameterType.GetElementType() : parameter.Type.OptionalTypeReference();
				parameter.ParameterModifier = ParameterModifier.None;
				parameter.Type = HolderType();
			}
			if (body.IsNull) return;

			var passedLocals = new HashSet<string>(body.Descendants<DirectionExpression>().Select(d => d.Expression).OfType<IdentifierExpression>().Select(i => i.Identifier));
			foreach (var declaration in body.Descendants<VariableDeclarationStatement>().Where(d => d.Variables.Any(v => passedLocals.Contains(v.Name))).ToList())
			{
				foreach (var variable in declaration.Variables)
				{
					holders[variable.Name] = declaration.Type.OptionalTypeReference();
					variable.Initializer = NewHolder(variable.Initializer.IsNull ? null : variable.Initializer.Detach());
				}
				declaration.Type = HolderType();
			}

			foreach (var identifier in body.Descendants<IdentifierExpression>().Where(i => holders.ContainsKey(i.Identifier) && i.TypeArguments.Count == 0).ToList())
			{
				var valueType = holders[identifier.Identifier];
				if (identifier.Parent is DirectionExpression)
				{
					// The holder itself is passed: typed as the holder, it is not copied as a struct.
					identifier.RemoveAnnotations<ICSharpCode.Decompiler.Ast.TypeInformation>();
					identifier.Parent.ReplaceWith(identifier.Detach().WithTypeInformation(HolderType().OptionalTypeReference()));
				}
				else
					identifier.ReplaceWith(holder => ByRefMemberReferenceBuilder.Value((Expression) holder).WithTypeInformation(valueType));
			}

			foreach (var direction in body.Descendants<DirectionExpression>().ToList())
			{
				PassThroughTemporaryHolder(function, direction);
			}
		}

		/// <summary>
		/// f(ref this.x) becomes "var $0 = new Holder(this.x); f($0); this.x = $0.value;"; where the
		/// statement goes on after the call (return, if, while), the holder is made and read back
		/// around the call: "[f($0 = new Holder(this.x)), this.x = $0.value][0]".
		/// </summary>
		private static void PassThroughTemporaryHolder(EntityDeclaration function, DirectionExpression direction)
		{
			var statement = direction.Ancestors.OfType<Statement>().First(s => s.Parent is BlockStatement);
			var block = (BlockStatement) statement.Parent;
			var name = function.UniqueName();
			var argument = direction.Expression;
			var holder = NewHolder(direction.FieldDirection == FieldDirection.Out ? null : argument.Clone());
			var writeBack = argument.Detach().Assign(ByRefMemberReferenceBuilder.Value(name.ToIdentifier()));
			var call = direction.Parent;
			if (statement is ExpressionStatement || statement is VariableDeclarationStatement)
			{
				block.Statements.InsertBefore(statement, new VariableDeclarationStatement(HolderType(), name, holder));
				block.Statements.InsertAfter(statement, writeBack.ToStatement());
				direction.ReplaceWith(name.ToIdentifier());
				return;
			}
			block.Statements.InsertBefore(statement, new VariableDeclarationStatement(HolderType(), name));
			direction.ReplaceWith(name.ToIdentifier().Assign(holder));
			call.ReplaceWith(value => new IndexerExpression(ActionScriptAstNodeBuilder.ArrayLiteralWith(new[] {(Expression) value, writeBack}), 0.ToExpression())
				.WithTypeInformation(value.Annotation<ICSharpCode.Decompiler.Ast.TypeInformation>()?.InferredType ?? value.Annotation<MethodReference>()?.ReturnType));
		}

		/// <summary>
		/// The runtime's holder class, in the System package beside CLIObject.
		/// </summary>
		private static AstType HolderType()
		{
			return ActionScriptAstNodeBuilder.AstTypeFor("System", "CLIByRef", false);
		}

		private static Expression NewHolder(Expression initialValue)
		{
			var holder = new ObjectCreateExpression(HolderType());
			if (initialValue != null) holder.Arguments.Add(initialValue);
			return holder;
		}
	}
}
