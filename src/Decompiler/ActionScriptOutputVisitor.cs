/*
 * Prints the transformed C# syntax tree as ActionScript source, overriding the EcmaScript printer
 * for type and member declarations, array creation, composed types and identifiers. Arrays become
 * Vector.<T> types. A class's first base type goes after extends unless it is an interface, and
 * the remaining ones go after implements. Modifiers come from annotations read through extension
 * methods. An attached namespace both replaces the access keyword and qualifies references as
 * ns::name. Getter and setter annotations on methods print as get or set functions.
 */
#region

using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using cil2as.Decompiler.Ast;
using cil2as.Decompiler.Transforms;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;

#endregion

namespace cil2as.Decompiler
{
    internal class ActionScriptOutputVisitor : EcmaScriptOutputVisitor
    {
        public ActionScriptOutputVisitor(IndentedTextWriter writer) : base(writer)
        {
        }

        public ActionScriptOutputVisitor(TextWriter writer) : base(writer)
        {
        }

        /// <summary>
        /// Bases [Base, IFoo, IBar] print as "extends Base implements IFoo, IBar "; bases [IFoo]
        /// print as "implements IFoo ". An empty list prints nothing.
        /// </summary>
        private void WriteBaseTypes(IEnumerable<AstType> baseTypes)
        {
            var baseType = baseTypes.FirstOrDefault();

            if (baseType == null) return;

            if (!baseType.IsInterface())
            {
                WriteExtends(baseType);
                WriteImplements(baseTypes.Skip(1));
                return;
            }

            WriteImplements(baseTypes);
        }

        private void WriteImplements(IEnumerable<AstType> interfaces)
        {
            WriteBaseTypes(interfaces, "implements ");
        }

        /// <summary>
        /// The keyword is written only when the list is non-empty, so a type or interface without
        /// bases gets no dangling extends or implements.
        /// </summary>
        private void WriteBaseTypes(IEnumerable<AstType> interfaces, string implementsOrExtends)
        {
            if (!interfaces.Any()) return;
            Write(implementsOrExtends);
            WriteCommaSeparatedListOf(interfaces);
            Write(" ");
        }

        private void WriteExtends(AstType baseType)
        {
            Write("extends ");
            Visit(baseType);
            Write(" ");
        }

        private void WriteConst(VariableInitializer variable, AstType type)
        {
            WriteDeclaration("const ", variable.Name, type);
            WriteInitializer(variable);
        }

        private void WriteSealedAsFinal(AttributedNode node)
        {
            if (node.IsSealed()) Write("final ");
        }

        /// <summary>
        /// Without a namespace annotation, the member is always written as public, whatever its C#
        /// accessibility.
        /// </summary>
        private void WriteAccessibility(AttributedNode node)
        {
            var ns = node.Namespace();
            if (ns != null)
            {
                // note that this is optional in AS so we could just skip it
                Write(ns.Name);
                Write(" ");
                return;
            }

            WritePublic();
        }

        private void WritePublic()
        {
            Write("public ");
        }

        private void WriteVectorType(AstType type)
        {
            VectorBegin();
            WriteType(type);
            VectorEnd();
        }

        private void VectorEnd()
        {
            Write(">");
        }

        private void VectorBegin()
        {
            Write("Vector.<");
        }

        public override object VisitArrayCreateExpression(ArrayCreateExpression arrayCreateExpression, object data)
        {
            // With an initializer, the array is written as a Vector.<T>(...) conversion call
            // around the printed initializer, without new.
            if (!arrayCreateExpression.Initializer.IsNull)
            {
                WriteVectorType(arrayCreateExpression.Type);
                Write("(");
                Visit(arrayCreateExpression.Initializer);
                Write(")");
                return null;
            }

            // Only a single size argument is accepted; any other count throws, so
            // multi-dimensional sizes must be rewritten before printing.
            if (arrayCreateExpression.Arguments.Count != 1) throw new System.InvalidOperationException();

            // A sized array such as new T[n] prints as "new Vector.<T>(n)".
            Write("new ");
            WriteVectorType(arrayCreateExpression.Type);
            Write("(");
            Visit(arrayCreateExpression.Arguments.Single());
            Write(")");
            return null;
        }

        public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
        {
            WriteLine();

            WriteModifiers(typeDeclaration);

            var isInterface = typeDeclaration.IsInterface();
            Write(isInterface ? "interface " : "class ");
            Write(typeDeclaration.Name);
            Write(" ");

            // An interface lists all its bases after extends, while a class splits them into
            // extends and implements.
            if (isInterface) WriteBaseTypes(typeDeclaration.BaseTypes, "extends ");
            else WriteBaseTypes(typeDeclaration.BaseTypes);

            WriteBlockOf(typeDeclaration.Members, true);
            return null;
        }

        protected void WriteModifiers(AttributedNode node)
        {
            // Modifiers are printed in a fixed order: override, access or namespace, static,
            // final.
            if (node.IsOverride()) Write("override ");
            WriteAccessibility(node);
            if (node.IsStatic()) Write("static ");
            WriteSealedAsFinal(node);
        }

        public override object VisitFieldDeclaration(FieldDeclaration fieldDeclaration, object data)
        {
            WriteLine();
            WriteModifiers(fieldDeclaration);
            // Single throws unless the declaration holds exactly one variable, so multi-variable
            // field declarations must be split beforehand.
            var variable = fieldDeclaration.Variables.Single();
            if (fieldDeclaration.IsConst())
            {
                // A C# constant is implicitly static, so static is written explicitly here before
                // const.
                Write("static ");
                WriteConst(variable, fieldDeclaration.ReturnType);
            }
            else WriteVariable(variable, fieldDeclaration.ReturnType);
            WriteLine(";");
            return null;
        }

        protected override void WriteMethodDeclaration(MethodDeclaration methodDeclaration)
        {
            var isInterface = methodDeclaration.DeclaringType().IsInterface();
            WriteLine();
            // Interface methods get no modifiers and end with a semicolon instead of a body.
            if (!isInterface) WriteModifiers(methodDeclaration);
            Write("function ");
            // The get or set keyword goes between function and the name, giving for example
            // "function get Name(): T".
            WriteMethodSemantic(methodDeclaration);
            Write(methodDeclaration.Name);
            WriteParenthesizedCommaSeparatedListOf(methodDeclaration.Parameters);
            WriteDeclaredType(methodDeclaration.ReturnType);
            if (isInterface) WriteLine(";");
            else
            {
                Write(" ");
                Visit(methodDeclaration.Body);
            }
        }

        protected void WriteMethodSemantic(MethodDeclaration methodDeclaration)
        {
            var semantic = methodDeclaration.Annotation<MethodSemantic>();
            if (semantic == MethodSemantic.Getter) Write("get ");
            if (semantic == MethodSemantic.Setter) Write("set ");
        }

        public override object VisitComposedType(ComposedType composedType, object data)
        {
            // Each array specifier adds one Vector level, so T[][] prints as Vector.<Vector.<T>>.
            // A single multi-dimensional specifier still counts as one level.
            int vectors = composedType.ArraySpecifiers.Count;
            for (var i = 0; i < vectors; i++) VectorBegin();

            WriteType(composedType.BaseType);

            for (var i = 0; i < vectors; i++) VectorEnd();

            return null;
        }

        protected override void WriteDeclaredType(AstType varType)
        {
            // Declared types follow the name after a colon, as in "x: int".
            Write(": ");
            WriteType(varType);
        }

        public override object VisitIdentifierExpression(IdentifierExpression identifierExpression, object data)
        {
            WriteNamespaceOf(identifierExpression);
            Write(identifierExpression.Identifier);

            var typeArguments = identifierExpression.TypeArguments;
            // Type arguments use ActionScript's dotted syntax, so a generic reference prints as
            // Name.<A, B>.
            if (typeArguments.Count > 0)
            {
                Write(".<");
                WriteCommaSeparatedListOf(typeArguments);
                Write(">");
            }
            return null;
        }

        public override object VisitMemberReferenceExpression(MemberReferenceExpression memberReferenceExpression, object data)
        {
            // The target is printed first, then the member name, namespace-qualified as
            // target.ns::member when the node carries a namespace.
            Visit(memberReferenceExpression.Target);
            Write(".");
            WriteNamespaceOf(memberReferenceExpression);
            Write(memberReferenceExpression.MemberName);
            return null;
        }

        private void WriteNamespaceOf(AstNode memberReferenceExpression)
        {
            var ns = memberReferenceExpression.Namespace();
            if (ns != null)
            {
                Write(ns.Name);
                Write("::");
            }
        }
    }
}
