/*
 * Turns a field declaration into expressions that read, assign or call through the field, and
 * reads its Cecil FieldDefinition annotation. Reference picks the qualifier, the declaring type
 * for static or const fields and this otherwise, and copies the FieldReference annotation onto the
 * result.
 */
using System.Linq;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Extensions
{
    internal static class FieldDeclarationExtensions
    {
        public static FieldDefinition Definition(this FieldDeclaration field)
        {
            return field.Annotation<FieldDefinition>();
        }

        public static Expression Reference(this FieldDeclaration field)
        {
            // Const counts as static here, so a const field is reached as Type.name rather than
            // this.name.
            var name = field.IsStatic() || field.IsConst()
                    ? field.DeclaringType().Reference().Member(field.FieldName())
                    : new ThisReferenceExpression().Member(field.FieldName());

            return name.WithAnnotation(field.Annotation<FieldReference>());
        }

        public static string FieldName(this FieldDeclaration field)
        {
            // Single throws when the declaration has zero or several variables, so a declaration
            // such as int a, b; cannot be named or renamed here.
            return field.Variables.Single().Name;
        }

        public static void SetFieldName(this FieldDeclaration field, string fieldName)
        {
            field.Variables.Single().Name = fieldName;
        }

        public static Expression Assign(this FieldDeclaration field, Expression expression)
        {
            return field.Reference().Assign(expression);
        }

        public static Expression Invoke(this FieldDeclaration field, string name, params Expression[] expressions)
        {
            return field.Reference().Invoke(name, expressions);
        }
    }
}
