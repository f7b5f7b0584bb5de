/*
 * Lowers events to plain methods. A custom event declaration is replaced in its enclosing type by
 * two void methods, one per accessor, named after the accessor's metadata method and taking the
 * handler as value. Subscription statements of the form x.E = x.E op handler, where both sides
 * carry the same accessor annotation, become x.accessor(handler) calls.
 */
using System;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using cil2as.Decompiler.Services;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
    internal class EraseEvents : DepthFirstAstTransform
    {
        private readonly PrimitiveTypeBuilder _primitiveTypeBuilder;

        public EraseEvents(PrimitiveTypeBuilder primitiveTypeBuilder)
        {
            _primitiveTypeBuilder = primitiveTypeBuilder;
        }

        public override object VisitCustomEventDeclaration(CustomEventDeclaration eventDeclaration, object data)
        {
            // Methods are added before the event is removed; the event's children are not visited.
            var type = eventDeclaration.EnclosingType();
            type.Members.Add(MethodFor(eventDeclaration.AddAccessor, eventDeclaration));
            type.Members.Add(MethodFor(eventDeclaration.RemoveAccessor, eventDeclaration));
            type.Members.Remove(eventDeclaration);
            return null;
        }

        public override object VisitExpressionStatement(ExpressionStatement expressionStatement, object data)
        {
            var assignment = expressionStatement.Expression as AssignmentExpression;
            if (assignment == null) return null;

            var accessor = EventAccessorReferenceFrom(assignment.Left);
            if (accessor == null) return null;

            var command = assignment.Right as BinaryOperatorExpression;
            if (command == null) return null;

            // Both sides must name the same accessor; the operator itself is not checked and the
            // annotation decides between add and remove, so x.E -= h turns into a call of the
            // remove accessor.
            if (accessor != EventAccessorReferenceFrom(command.Left)) return null;

            var eventExpression = assignment.Left as MemberReferenceExpression;
            if (eventExpression == null) return null;

            // _button.MouseDown += function($param1) {}
            // =>
            // _button.add_MouseDown(function($param1) {})

            expressionStatement.Expression.ReplaceWith(
                    eventExpression.Target.Detach().Invoke(accessor.Name, command.Right.Detach()).WithAnnotation(accessor));

            return null;
        }

        /// <summary>
        /// Returns the accessor method only for nodes that are also annotated with an event;
        /// otherwise null.
        /// </summary>
        private static MethodDefinition EventAccessorReferenceFrom(Expression expression)
        {
            return expression.Annotation<EventDefinition>() == null
                       ? null
                       : expression.Annotation<MethodDefinition>();
        }

        private MethodDeclaration MethodFor(Accessor accessor, CustomEventDeclaration eventDeclaration)
        {
            var method = accessor.Annotation<MethodDefinition>();
            // An accessor without its metadata method cannot be named, so it is rejected.
            if (method == null) throw new ArgumentException();

            var methodDeclaration = new MethodDeclaration();
            methodDeclaration.Name = method.Name;
            methodDeclaration.ReturnType = _primitiveTypeBuilder.Void();
            methodDeclaration.Parameters.Add(new ParameterDeclaration(eventDeclaration.ReturnType.Clone(), "value"));
            methodDeclaration.Modifiers = eventDeclaration.Modifiers;
            // The accessor body is moved, not copied, into the new method.
            methodDeclaration.Body = accessor.Body.Detach();

            return methodDeclaration.WithAnnotation(method);
        }
    }
}
