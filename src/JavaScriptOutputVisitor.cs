using System;
using System.CodeDom.Compiler;
using System.Linq;
using cil2as.Decompiler;
using cil2as.Decompiler.Transforms;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using StringWriter = System.IO.StringWriter;
using TextWriter = System.IO.TextWriter;

namespace cil2as
{
    /// <summary>
    /// Writes JavaScript that uses prototype-based classes instead of ActionScript class syntax.
    /// </summary>
    class JavaScriptOutputVisitor : EcmaScriptOutputVisitor
    {
        public JavaScriptOutputVisitor(IndentedTextWriter writer)
            : base(writer)
        {}

        public override object VisitNamespaceDeclaration(NamespaceDeclaration namespaceDeclaration, object data)
        {
            // No wrapper is written for the namespace. Each type declares its own namespace
            // through $namespace.
            Visit(namespaceDeclaration.Members);
            return null;
        }

        public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
        {
            var ns = typeDeclaration.NamespaceDeclaration();
            var baseType = BaseTypeOf(typeDeclaration);

            // Types in the global namespace skip the $namespace call.
            if (!string.IsNullOrEmpty(ns.Name))
            {
                WriteLine("$namespace('{0}');", ns.Name);
                WriteLine();
            }

            Write(FullNameOf(typeDeclaration));
            WriteLine(" = function () { return this; };");

            // Inheritance is set up by using a base instance as the prototype. As a result, the
            // base constructor runs once for each derived type, when the file is loaded.
            Write(PrototypeOf(typeDeclaration));
            Write(" = new ");
            WriteType(baseType);
            WriteLine("();");

            Write(PrototypeOf(typeDeclaration));
            Write(".constructor");
            Write(" = ");
            WriteType(baseType);
            WriteLine(";");

            // The base field gives derived members access to the base prototype.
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
            // First throws when no base type resolves to a non-interface, so the declaration has
            // to name a class base type. The conversion of that type then fails.
            return typeDeclaration.BaseTypes
                .Select(t => new { AstType = t, TypeRef = t.OptionalTypeReference() })
                .Where(t => t.TypeRef != null && !t.TypeRef.CheckedResolve().IsInterface)
                .Select(t => t.AstType)
                .First();
        }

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
            // A method carrying a MethodSemantic annotation is written as a getter-only property
            // through Object.defineProperty.
            if (semantic != null)
            {
                WritePropertyDeclaration(methodDeclaration);
                return;
            }
            Write("{0}.{1} = function ", DeclaringTypeOf(methodDeclaration), methodDeclaration.Name);
            WriteParenthesizedCommaSeparatedListOf(methodDeclaration.Parameters);
            Write(" ");
            WriteBlockOf(methodDeclaration.Body, false);
            WriteLine(";");
            WriteLine();
        }

        static string DeclaringTypeOf(AttributedNode node)
        {
            // Static and const members go on the constructor function itself, while instance
            // members go on its prototype.
            return node.IsStatic() || node.IsConst()
                ? FullNameOf(node.DeclaringType())
                : PrototypeOf(node.DeclaringType());
        }

        private void WritePropertyDeclaration(MethodDeclaration methodDeclaration)
        {
            Write("Object.defineProperty({0}, '{1}', ", DeclaringTypeOf(methodDeclaration), methodDeclaration.Name);
                BeginBlock();

                Write("get: function () ");
                WriteBlockOf(methodDeclaration.Body, true);

            EndBlock(false);
            WriteLine(");");
            WriteLine();
        }

        public override object VisitFieldDeclaration(FieldDeclaration fieldDeclaration, object data)
        {
            Write("{0}.{1} = ", DeclaringTypeOf(fieldDeclaration), fieldDeclaration.FieldName());
            // Only the first variable of the declaration is written. A missing initializer becomes
            // null.
            var initializer = fieldDeclaration.Variables.First().Initializer;
            if (!initializer.IsNull)
                initializer.AcceptVisitor(this);
            else
                Write("null");
            WriteLine(";");
            WriteLine();
            return null;
        }

        public override object VisitParameterDeclaration(ParameterDeclaration parameterDeclaration, object data)
        {
            Write(parameterDeclaration.Name);
            return null;
        }

        public override object VisitComposedType(ComposedType composedType, object data)
        {
            WriteType(composedType.BaseType);
            return null;
        }

        public override object VisitUsingDeclaration(UsingDeclaration usingDeclaration, object data)
        {
            return null;
        }

        /// <summary>
        /// With newLine false nothing is written after the brace, so the text that follows
        /// continues right after "}".
        /// </summary>
        protected override void WriteBlockSuffix(bool newLine)
        {
            if (newLine)
                WriteLine();
        }

        /// <summary>
        /// JavaScript has no type annotations, so declared types are left out.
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

        public override object VisitIsExpression(IsExpression isExpression, object data)
        {
            Visit(isExpression.Expression);
            Write(" instanceof ");
            WriteType(isExpression.Type);
            return null;
        }

        /// <summary>
        /// A function expression has no super: base.M(a) calls the base prototype's M on this.
        /// </summary>
        public override object VisitInvocationExpression(InvocationExpression invocationExpression, object data)
        {
            var member = invocationExpression.Target as MemberReferenceExpression;
            if (member == null || !(member.Target is BaseReferenceExpression))
                return base.VisitInvocationExpression(invocationExpression, data);
            Write("{0}.base.{1}.call", PrototypeOf(invocationExpression.Ancestors.OfType<TypeDeclaration>().First()), member.MemberName);
            WriteParenthesizedCommaSeparatedListOf(new AstNode[] { new ThisReferenceExpression() }.Concat(invocationExpression.Arguments));
            return null;
        }

        public override object VisitIdentifierExpression(IdentifierExpression identifierExpression, object data)
        {
            Write(identifierExpression.Identifier);
            return null;
        }

        public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
        {
            Visit(memberReferenceExpression.Target);
            Write(".");
            Write(memberReferenceExpression.MemberName);
            return null;
        }
    }
}
