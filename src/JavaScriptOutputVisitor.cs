using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler;
using cil2as.Decompiler.Transforms;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using StringWriter = System.IO.StringWriter;
using TextWriter = System.IO.TextWriter;

namespace cil2as
{
    class JavaScriptOutputVisitor : EcmaScriptOutputVisitor
    {
        public JavaScriptOutputVisitor(IndentedTextWriter writer)
            : base(writer)
        {}

        /// <summary>
        /// Writes only the members and no wrapper, because VisitTypeDeclaration writes the
        /// namespace registration and full names itself.
        /// </summary>
        public override object VisitNamespaceDeclaration(NamespaceDeclaration namespaceDeclaration, object data)
        {
            Visit(namespaceDeclaration.Members);
            return null;
        }

        public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
        {
            var ns = typeDeclaration.NamespaceDeclaration();
            var baseType = BaseTypeOf(typeDeclaration);

            // Example: type Bar in namespace Foo.Baz writes $namespace('Foo.Baz'); and a blank
            // line, then Foo.Baz.Bar = function ...
            if (!string.IsNullOrEmpty(ns.Name))
            {
                WriteLine("$namespace('{0}');", ns.Name);
                WriteLine();
            }

            Write(FullNameOf(typeDeclaration));
            // A constructor that the pipeline leaves (an enum's) is the type's own function.
            var constructor = typeDeclaration.Members.OfType<ConstructorDeclaration>().FirstOrDefault(c => !c.IsStatic());
            if (constructor == null)
                WriteLine(" = function () { return this; };");
            else
            {
                Write(" = function ");
                // Each parameter is written by name alone, through VisitParameterDeclaration.
                WriteParenthesizedCommaSeparatedListOf(constructor.Parameters);
                Write(" ");
                WriteBlockOf(constructor.Body, false);
                WriteLine(";");
            }

            // An interface has no class to inherit from.
            if (baseType == null)
            {
                WriteLine(string.Empty);
                Visit(typeDeclaration.Members);
                return null;
            }

            // These three assignments must come before the members. Setting the prototype replaces
            // the whole object, so the links written next and the members attached afterwards all
            // land on the new prototype.
            Write(PrototypeOf(typeDeclaration));
            Write(" = new ");
            WriteType(baseType);
            WriteLine("();");

            // Points constructor at the base type's function, which a base(...) constructor call
            // later runs through constructor.call.
            Write(PrototypeOf(typeDeclaration));
            Write(".constructor");
            Write(" = ");
            WriteType(baseType);
            WriteLine(";");

            // base holds the base prototype, which base.M() calls and base property reads and
            // writes go through.
            Write(PrototypeOf(typeDeclaration));
            Write(".base");
            Write(" = ");
            WriteType(baseType);
            Write(".prototype");
            WriteLine(";");
            WriteLine(string.Empty);

            Visit(typeDeclaration.Members);
            return null;
        }

        private static AstType BaseTypeOf(TypeDeclaration typeDeclaration)
        {
            // Null when no base type resolves to a non-interface, as for an interface.
            return typeDeclaration.BaseTypes
                .Select(t => new { AstType = t, TypeRef = t.OptionalTypeReference() })
                .Where(t => t.TypeRef != null && !t.TypeRef.CheckedResolve().IsInterface)
                .Select(t => t.AstType)
                .FirstOrDefault();
        }

        /// <summary>
        /// Example: Bar in namespace Foo.Baz gives Foo.Baz.Bar.prototype here and Foo.Baz.Bar from
        /// FullNameOf. With no namespace, these are Bar.prototype and Bar.
        /// </summary>
        static string PrototypeOf(TypeDeclaration typeDeclaration)
        {
            return FullNameOf(typeDeclaration) + ".prototype";
        }

        static string FullNameOf(TypeDeclaration typeDeclaration)
        {
            var ns = typeDeclaration.NamespaceDeclaration();
            return string.IsNullOrEmpty(ns.Name)
                ? typeDeclaration.Name
                : ns.Name + "." + typeDeclaration.Name;
        }

        protected override void WriteMethodDeclaration(MethodDeclaration methodDeclaration)
        {
            var semantic = methodDeclaration.Annotation<MethodSemantic>();
            // The accessors carrying a MethodSemantic annotation are written together, at the
            // first of them, as one property through Object.defineProperty.
            if (semantic != null)
            {
                // Matches by name among the declaring type's methods that carry the annotation. If
                // a getter and a setter are both named X, the one met first writes both and the
                // other returns with no output.
                var accessors = methodDeclaration.DeclaringType().Members.OfType<MethodDeclaration>()
                    .Where(m => m.Name == methodDeclaration.Name && m.Annotation<MethodSemantic>() != null).ToList();
                if (accessors[0] == methodDeclaration)
                    WritePropertyDeclaration(accessors);
                return;
            }
            // Example: a static method M(a, b) of Foo.Bar becomes Foo.Bar.M = function (a, b)
            // {...}; and an instance one becomes Foo.Bar.prototype.M = function (a, b) {...};.
            Write("{0}.{1} = function ", DeclaringTypeOf(methodDeclaration), methodDeclaration.Name);
            WriteParenthesizedCommaSeparatedListOf(methodDeclaration.Parameters);
            Write(" ");
            WriteBlockOf(methodDeclaration.Body, false);
            WriteLine(";");
            WriteLine();
        }

        /// <summary>
        /// Static and constant members live on the type function itself, and instance members on
        /// its prototype, where every instance shares them.
        /// </summary>
        static string DeclaringTypeOf(AttributedNode node)
        {
            return node.IsStatic() || node.IsConst()
                ? FullNameOf(node.DeclaringType())
                : PrototypeOf(node.DeclaringType());
        }

        /// <summary>
        /// Example output: Object.defineProperty(Foo.Bar.prototype, 'X', { get: function () {...},
        /// set: function (v) {...} }); written across lines by the block helpers.
        /// </summary>
        private void WritePropertyDeclaration(List<MethodDeclaration> accessors)
        {
            Write("Object.defineProperty({0}, '{1}', ", DeclaringTypeOf(accessors[0]), accessors[0].Name);
                BeginBlock();

                foreach (var methodDeclaration in accessors)
                {
                    // A comma and line break go before every accessor but the first.
                    if (methodDeclaration != accessors[0]) WriteLine(",");
                    // Any semantic other than Getter is written as a set.
                    Write(methodDeclaration.Annotation<MethodSemantic>() == MethodSemantic.Getter ? "get: function " : "set: function ");
                    WriteParenthesizedCommaSeparatedListOf(methodDeclaration.Parameters);
                    Write(" ");
                    WriteBlockOf(methodDeclaration.Body, false);
                }
                WriteLine();

            // This class's WriteBlockSuffix writes nothing when newLine is false, so the closing
            // ); follows the brace directly.
            EndBlock(false);
            WriteLine(");");
            WriteLine();
        }

        /// <summary>
        /// Only the first declared variable is read. Its initializer is visited in place, and a
        /// field with no initializer is set to null.
        /// </summary>
        public override object VisitFieldDeclaration(FieldDeclaration fieldDeclaration, object data)
        {
            Write("{0}.{1} = ", DeclaringTypeOf(fieldDeclaration), fieldDeclaration.FieldName());
            var initializer = fieldDeclaration.Variables.First().Initializer;
            if (!initializer.IsNull)
                initializer.AcceptVisitor(this);
            else
                Write("null");
            WriteLine(";");
            WriteLine();
            return null;
        }

        /// <summary>
        /// Types and modifiers are dropped, because JavaScript parameters are untyped.
        /// </summary>
        public override object VisitParameterDeclaration(ParameterDeclaration parameterDeclaration, object data)
        {
            Write(parameterDeclaration.Name);
            return null;
        }

        /// <summary>
        /// A composed type, such as an array or nullable form, is written as its base type alone.
        /// </summary>
        public override object VisitComposedType(ComposedType composedType, object data)
        {
            WriteType(composedType.BaseType);
            return null;
        }

        /// <summary>
        /// Using declarations produce no output.
        /// </summary>
        public override object VisitUsingDeclaration(UsingDeclaration usingDeclaration, object data)
        {
            return null;
        }

        /// <summary>
        /// Unlike the base, false writes nothing after a closing brace, so the next token sits
        /// right against it.
        /// </summary>
        protected override void WriteBlockSuffix(bool newLine)
        {
            if (newLine)
                WriteLine();
        }

        /// <summary>
        /// Declared types are dropped, so a variable declaration carries no type.
        /// </summary>
        protected override void WriteDeclaredType(AstType varType)
        {
        }

        /// <summary>
        /// JavaScript has no casts, so a cast or an "as" passes its value through unchanged.
        /// </summary>
        public override object VisitCastExpression(CastExpression castExpression, object data)
        {
            Visit(castExpression.Expression);
            return null;
        }

        public override object VisitAsExpression(AsExpression asExpression, object data)
        {
            Visit(asExpression.Expression);
            return null;
        }

        /// <summary>
        /// Example: x is Foo.Bar becomes x instanceof Foo.Bar, with the type written by WriteType.
        /// </summary>
        public override object VisitIsExpression(IsExpression isExpression, object data)
        {
            Visit(isExpression.Expression);
            Write(" instanceof ");
            WriteType(isExpression.Type);
            return null;
        }

        /// <summary>
        /// A function expression has no super: base.M(a) calls the base prototype's M on this, and
        /// base(a) the base type's function, which the prototype's constructor holds.
        /// </summary>
        public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
        {
            var member = invocationExpression.Target as MemberReferenceExpression;
            if (invocationExpression.Target is BaseReferenceExpression)
                Write("{0}.constructor.call", PrototypeOf(invocationExpression.EnclosingType()));
            else if (member != null && member.Target is BaseReferenceExpression)
                Write("{0}.base.{1}.call", PrototypeOf(invocationExpression.EnclosingType()), member.MemberName);
            else
                return base.VisitInvocationExpression(invocationExpression, data);
            // Puts this first in the call's argument list. For example, base.M(a, b) inside
            // Foo.Bar becomes Foo.Bar.prototype.base.M.call(this, a, b).
            WriteParenthesizedCommaSeparatedListOf(new AstNode[] { new ThisReferenceExpression() }.Concat(invocationExpression.Arguments));
            return null;
        }

        /// <summary>
        /// The type's own function takes the constructor, so only a static one is left to refuse.
        /// </summary>
        public override object VisitConstructorDeclaration(ConstructorDeclaration constructorDeclaration, object data)
        {
            return constructorDeclaration.IsStatic() ? base.VisitConstructorDeclaration(constructorDeclaration, data) : null;
        }

        /// <summary>
        /// An inherited field is this object's own, so base reads as this.
        /// </summary>
        public override object VisitBaseReferenceExpression(BaseReferenceExpression baseReferenceExpression, object data)
        {
            Write("this");
            return null;
        }

        /// <summary>
        /// JavaScript types take no type arguments.
        /// </summary>
        protected override void WriteTypeArguments(AstNodeCollection<AstType> typeArguments)
        {
        }

        /// <summary>
        /// Identifiers are written as they stand, with no qualification added.
        /// </summary>
        public override object VisitIdentifierExpression(IdentifierExpression identifierExpression, object data)
        {
            Write(identifierExpression.Identifier);
            return null;
        }

        /// <summary>
        /// A base property is read through the base prototype's getter, called on this.
        /// </summary>
        public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
        {
            // Example: base.X, where X is annotated with a getter, becomes
            // Reflect.get(Foo.Bar.prototype.base, 'X', this), so the getter runs with this as
            // receiver.
            if (IsBaseProperty(memberReferenceExpression, m => m.IsGetter))
            {
                Write("Reflect.get({0}.base, '{1}', this)", PrototypeOf(memberReferenceExpression.EnclosingType()), memberReferenceExpression.MemberName);
                return null;
            }
            // Any other member access is written as target, dot and member name. Type arguments on
            // the reference are not written.
            Visit(memberReferenceExpression.Target);
            Write(".");
            Write(memberReferenceExpression.MemberName);
            return null;
        }

        /// <summary>
        /// A base property set as a statement goes through the base prototype's setter, called on
        /// this; Reflect.set gives no value, so an assignment whose value is used stays as it is.
        /// </summary>
        public override object VisitAssignmentExpression(AssignmentExpression assignmentExpression, object data)
        {
            var member = assignmentExpression.Left as MemberReferenceExpression;
            if (member == null || !(assignmentExpression.Parent is ExpressionStatement) || !IsBaseProperty(member, m => m.IsSetter))
                return base.VisitAssignmentExpression(assignmentExpression, data);
            // Example: the statement base.X = v; becomes Reflect.set(Foo.Bar.prototype.base, 'X',
            // v, this).
            Write("Reflect.set({0}.base, '{1}', ", PrototypeOf(member.EnclosingType()), member.MemberName);
            Visit(assignmentExpression.Right);
            Write(", this)");
            return null;
        }

        /// <summary>
        /// True only for a base target whose MethodDefinition annotation passes the test. A member
        /// with no such annotation falls through to plain access, where base is written as this.
        /// </summary>
        static bool IsBaseProperty(MemberReferenceExpression member, Func<MethodDefinition, bool> isAccessor)
        {
            var accessor = member.Annotation<MethodDefinition>();
            return member.Target is BaseReferenceExpression && accessor != null && isAccessor(accessor);
        }
    }
}
