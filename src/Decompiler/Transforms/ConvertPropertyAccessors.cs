/*
 * Rewrites property and indexer declarations into accessor methods, and rebinds their uses, in the
 * same depth-first walk. Declarations are converted after their bodies are visited. As a result,
 * expressions inside accessor bodies are already annotated before the body is detached into the
 * new method. Plain property reads and writes keep their syntax and only gain the accessor's
 * MethodDefinition annotation. Indexer accesses, and ++/-- on them, are rewritten into get_/set_
 * calls. The property an expression refers to is found through its PropertyReference annotation,
 * resolved to a definition.
 */
using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler.Services;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Turns each property into a getter and a setter method named after the property and marked
	/// with MethodSemantic, which ActionScript writes `function get X(): T` and `function set
	/// X(value: T): void`, so property reads and writes stay as they are and only carry the
	/// accessor's MethodDefinition (as the references made by IntroduceMissingInterfaceImplementations
	/// do). Indexers become plain get_/set_ methods (get_Item, set_Item), and their uses calls of
	/// them: `a[i]` is `a.get_Item(i)`, `a[i] = v` is `a.set_Item(i, v)`.
	/// </summary>
	public class ConvertPropertyAccessors : DepthFirstAstTransform
	{
		/// <summary>
		/// Only the access modifiers. An accessor that states any of these replaces all of the
		/// property's visibility bits, so `public int X { get; private set; }` gives a private
		/// setter. Static, virtual and other bits still come from the property.
		/// </summary>
		const Modifiers Visibility = Modifiers.Private | Modifiers.Internal | Modifiers.Protected | Modifiers.Public;

		private readonly PrimitiveTypeBuilder _primitiveTypeBuilder;

		public ConvertPropertyAccessors(PrimitiveTypeBuilder primitiveTypeBuilder)
		{
			_primitiveTypeBuilder = primitiveTypeBuilder;
		}

		public override object VisitPropertyDeclaration(PropertyDeclaration propertyDeclaration, object data)
		{
			// Children go first, so uses inside the accessor bodies are rewritten before Convert
			// detaches those bodies.
			base.VisitPropertyDeclaration(propertyDeclaration, data);
			Convert(propertyDeclaration, propertyDeclaration.Getter, propertyDeclaration.Setter, Enumerable.Empty<ParameterDeclaration>());
			return null;
		}

		public override object VisitIndexerDeclaration(IndexerDeclaration indexerDeclaration, object data)
		{
			base.VisitIndexerDeclaration(indexerDeclaration, data);
			Convert(indexerDeclaration, indexerDeclaration.Getter, indexerDeclaration.Setter, indexerDeclaration.Parameters);
			return null;
		}

		public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
		{
			base.VisitMemberReferenceExpression(memberReferenceExpression, data);
			AnnotateWithAccessor(memberReferenceExpression);
			return null;
		}

		/// <summary>
		/// A bare property name, as in `X = 1` inside its own class, is annotated the same way as a
		/// member reference.
		/// </summary>
		public override object VisitIdentifierExpression(IdentifierExpression identifierExpression, object data)
		{
			AnnotateWithAccessor(identifierExpression);
			return null;
		}

		public override object VisitIndexerExpression(IndexerExpression indexerExpression, object data)
		{
			base.VisitIndexerExpression(indexerExpression, data);
			var property = PropertyOf(indexerExpression);
			// An access with no property annotation, such as an array element, or one whose
			// property takes no parameters, is left as indexer syntax.
			if (property == null || !property.HasParameters) return null;

			// Arguments and target are detached first so they can move into the new invocation.
			var arguments = indexerExpression.Arguments.DetachAll().ToList();
			var target = indexerExpression.Target.Detach();
			// In `a[i] = v` the whole assignment is replaced, with v appended as the setter's last
			// argument: `a.set_Item(i, v)`.
			if (indexerExpression.IsBeingAssignedTo())
			{
				var assignment = (AssignmentExpression) indexerExpression.Parent;
				arguments.Add(assignment.Right.Detach());
				assignment.ReplaceWith(target.Invoke(property.SetMethod.Name, arguments).WithAnnotation(property.SetMethod));
			}
			else
				indexerExpression.ReplaceWith(target.Invoke(property.GetMethod.Name, arguments).WithAnnotation(property.GetMethod).WithTypeInformation(property.PropertyType));
			return null;
		}

		/// <summary>
		/// An indexer's value has no location to step: `a[i]++` is `a[i] = a[i] + 1`, whose
		/// assignment becomes the setter's call.
		/// </summary>
		public override object VisitUnaryOperatorExpression(UnaryOperatorExpression unaryOperatorExpression, object data)
		{
			var op = unaryOperatorExpression.Operator;
			var indexer = unaryOperatorExpression.Expression as IndexerExpression;
			var increment = op == UnaryOperatorType.Increment || op == UnaryOperatorType.PostIncrement;
			// Anything other than ++/-- on a property-backed indexer takes the normal walk.
			if (indexer == null || PropertyOf(indexer) == null || !unaryOperatorExpression.IsIncrementOrDecrement())
				return base.VisitUnaryOperatorExpression(unaryOperatorExpression, data);
			// Clones are needed because the indexer appears twice, once as the assigned target and
			// once in the sum: `a[i]--` gives `a[i] = a[i] - 1`.
			var assignment = indexer.Clone().Assign(increment ? indexer.Clone().Plus(1) : indexer.Clone().Minus(1));
			unaryOperatorExpression.ReplaceWith(assignment);
			// The new assignment is walked in turn, so its indexer accesses are rewritten as well.
			return assignment.AcceptVisitor(this, data);
		}

		void Convert(EntityDeclaration property, Accessor getter, Accessor setter, IEnumerable<ParameterDeclaration> parameters)
		{
			// The annotated PropertyDefinition, if any, supplies the accessor method when an
			// accessor carries no MethodDefinition of its own.
			var definition = property.Annotation<PropertyDefinition>();
			// Parameterless properties give both methods the property's name and rely on
			// MethodSemantic to tell them apart. Indexers take the accessor method's name, or else
			// get_/set_ plus the property name.
			var simple = !parameters.Any();
			foreach (var accessor in new[] { getter, setter }.Where(a => !a.IsNull))
			{
				var isGetter = accessor == getter;
				var method = accessor.Annotation<MethodDefinition>() ?? (definition == null ? null : isGetter ? definition.GetMethod : definition.SetMethod);
				var methodDeclaration = new MethodDeclaration
					{
						Name = simple ? property.Name : method != null ? method.Name : (isGetter ? "get_" : "set_") + property.Name,
						Modifiers = (accessor.Modifiers & Visibility) != 0 ? property.Modifiers & ~Visibility | accessor.Modifiers : property.Modifiers,
						ReturnType = isGetter ? property.ReturnType.Clone() : _primitiveTypeBuilder.Void(),
						Body = accessor.Body.Detach()
					}.WithAnnotations(accessor);
				// Indexer parameters are cloned for each accessor, since each method needs its own
				// nodes.
				methodDeclaration.Parameters.AddRange(parameters.CloneAll());
				// The setter takes the value as its last parameter, annotated with the
				// definition's last parameter when the method is known.
				if (!isGetter)
					methodDeclaration.Parameters.Add(new ParameterDeclaration(property.ReturnType.Clone(), "value")
														 .WithOptionalAnnotation(method == null ? null : method.Parameters.Last()));
				// WithAnnotations(accessor) may already have copied a MethodDefinition; the
				// fallback one is added only when it did not.
				if (method != null && methodDeclaration.Annotation<MethodDefinition>() == null) methodDeclaration.AddAnnotation(method);
				if (simple) methodDeclaration.AddAnnotation(isGetter ? MethodSemantic.Getter : MethodSemantic.Setter);
				// Each method is inserted before the property, getter ahead of setter, so it keeps
				// the declaration's place among the members. The property is removed only after
				// both are in.
				property.Parent.InsertChildBefore(property, methodDeclaration, Roles.TypeMemberRole);
			}
			property.Remove();
		}

		/// <summary>
		/// A property read carries the getter, an assigned one the setter.
		/// </summary>
		static void AnnotateWithAccessor(Expression reference)
		{
			var property = PropertyOf(reference);
			// Indexers are left to VisitIndexerExpression, and a reference already bound to a
			// method is left untouched.
			if (property == null || property.HasParameters || reference.Annotation<MethodDefinition>() != null) return;
			var accessor = reference.IsBeingAssignedTo() ? property.SetMethod : property.GetMethod;
			// No annotation is added when the property lacks the needed accessor, for example a
			// write to a get-only property.
			if (accessor != null) reference.AddAnnotation(accessor);
		}

		static PropertyDefinition PropertyOf(AstNode node)
		{
			var property = node.Annotation<PropertyReference>();
			return property == null ? null : AnnotateOriginalMethodReferences.Safely(property.Resolve);
		}
	}
}
