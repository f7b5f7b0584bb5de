using System.Linq;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.PatternMatching;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// The CLI runs a static constructor once, just before the first use of its type; ActionScript
	/// would run class-level code when it loads the class. The static constructor becomes a static
	/// method "$cctor" that runs its body the first time only (a static "$cctorCalled" flag), called
	/// at the start of every constructor and static method of the class, and before each statement
	/// that reads or writes a static field of another type that has a static constructor. A
	/// beforefieldinit type has no static constructor in its source, only static field initializers
	/// that the CLI may run any time before the first field access: the leading assignments to its
	/// own static fields go back on their declarations, as ActionScript static initializers that
	/// DeferStaticFieldInitializers defers for reference types, and $cctor keeps only what is left.
	/// </summary>
	public class PreserveStaticConstructorSemantics : DepthFirstAstTransform
	{
		private const string Initializer = "$cctor";
		private const string Flag = "$cctorCalled";
		private static readonly ExpressionStatement FieldInitializer = new ExpressionStatement(new AssignmentExpression(new AnyNode("field"), new AnyNode("value")));

		public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
		{
			base.VisitTypeDeclaration(typeDeclaration, data);
			var staticConstructor = typeDeclaration.Members.FirstOrDefault(m => IsConstructor(m, true));
			if (staticConstructor == null) return null;

			var body = staticConstructor.GetChildByRole(Roles.Body);
			foreach (var statement in typeDeclaration.Definition().IsBeforeFieldInit ? body.Statements.ToList() : Enumerable.Empty<Statement>())
			{
				var match = FieldInitializer.Match(statement);
				var reference = match.Success ? match.Get<Expression>("field").Single().Annotation<FieldReference>() : null;
				var field = reference == null ? null : typeDeclaration.Fields().FirstOrDefault(f => f.IsStatic() && f.Definition() == reference.Resolve());
				if (field == null) break;
				field.Variables.Single().Initializer = match.Get<Expression>("value").Single().Detach();
				statement.Remove();
			}
			if (!body.Statements.Any())
			{
				staticConstructor.Remove();
				return null;
			}
			body.Remove();
			body.InsertFirst(Flag.ToIdentifier().Assign(new PrimitiveExpression(true)));
			body.InsertFirst(new IfElseStatement(Flag.ToIdentifier(), new ReturnStatement()));
			staticConstructor.ReplaceWith(new MethodDeclaration
			{
				Modifiers = Modifiers.Private | Modifiers.Static, Name = Initializer, ReturnType = new PrimitiveType("void"), Body = body
			});
			typeDeclaration.Members.Add(new FieldDeclaration
			{
				Modifiers = Modifiers.Private | Modifiers.Static, ReturnType = new PrimitiveType("Boolean"), Variables = { new VariableInitializer(Flag) }
			});

			foreach (var member in typeDeclaration.Members.Where(m => m.Name != Initializer && (IsConstructor(m, false) || (m is MethodDeclaration && m.IsStatic()))))
			{
				var memberBody = member.GetChildByRole(Roles.Body);
				if (!memberBody.IsNull) memberBody.InsertFirst(Initializer.ToIdentifier().Invoke());
			}
			return null;
		}

		/// <summary>
		/// A constructor that an earlier transform turned into a method is still known by its
		/// MethodDefinition.
		/// </summary>
		private static bool IsConstructor(EntityDeclaration member, bool isStatic)
		{
			var definition = member.Annotation<MethodDefinition>();
			return (member is ConstructorDeclaration && member.IsStatic() == isStatic)
				|| (definition != null && definition.IsConstructor && definition.IsStatic == isStatic);
		}

		public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
		{
			base.VisitMemberReferenceExpression(memberReferenceExpression, data);
			var field = memberReferenceExpression.Annotation<FieldReference>();
			var definition = field == null ? null : field.Resolve();
			var declaration = memberReferenceExpression.EnclosingOrDefault<TypeDeclaration>();
			var statement = memberReferenceExpression.Ancestors.OfType<Statement>().FirstOrDefault(s => s.Parent is BlockStatement);
			if (definition == null || !definition.IsStatic || statement == null || declaration == null || declaration.Definition() == definition.DeclaringType
				|| definition.DeclaringType.IsBeforeFieldInit || !definition.DeclaringType.Methods.Any(m => m.IsConstructor && m.IsStatic)) return null;

			// The field's own target names the class as the decompiler qualified it (A.S beside B.S).
			var target = memberReferenceExpression.Target as TypeReferenceExpression;
			var trigger = (target != null ? target.Clone() : new TypeReferenceExpression(ActionScriptAstNodeBuilder.AstTypeFor(definition.DeclaringType))).Invoke(Initializer).ToStatement();
			var previous = statement.PrevSibling as Statement;
			if (previous == null || !previous.IsMatch(trigger))
				statement.Parent.InsertChildBefore(statement, trigger, BlockStatement.StatementRole);
			return null;
		}
	}
}
