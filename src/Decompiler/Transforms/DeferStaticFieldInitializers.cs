/*
 * Turns each static, reference-typed field that has an initializer, in a type that is not sealed,
 * into a lazily filled backing field. The field gets static getter methods under its old name and,
 * if it is not readonly, setter methods too. The field is renamed with a leading underscore. Its
 * initializer expression moves into the getter, which evaluates it on any read that finds the
 * field null. Sealed types are skipped whole, and field visits never descend further.
 */
using System.Linq;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
    internal class DeferStaticFieldInitializers : DepthFirstAstTransform
    {
        public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
        {
            // We don't do this transformation for sealed classes.
            if (typeDeclaration.Definition().IsSealed)
                return null;

            // Returning null above skips every member of a sealed type, nested types included,
            // since the base visit never runs for it.
            return base.VisitTypeDeclaration(typeDeclaration, data);
        }

        public override object VisitFieldDeclaration(FieldDeclaration fieldDeclaration, object data)
        {
            // Only static fields with a known, non-value type pass here, because the getter below
            // tests the backing field against null.
            if (!fieldDeclaration.IsStatic())
                return null;

            var fieldDefinition = fieldDeclaration.Definition();
            if (fieldDefinition == null || fieldDefinition.FieldType.IsValueType)
                return null;

            // Single() throws when one declaration lists several variables, so 'static A a = x, b
            // = y;' ends the transform with an exception.
            var initializer = fieldDeclaration.Variables.Single();
            var initExpr = initializer.Initializer;
            if (initExpr.IsNull)
                return null;

            var fieldName = initializer.Name;
            // Example: field Foo becomes _Foo, while the getter and setter are both named Foo.
            var perVariableFieldName = "_" + fieldName;
            initializer.Name = perVariableFieldName;
            var type = fieldDeclaration.ReturnType;
            var field = perVariableFieldName.ToIdentifier();

            // The getter returns _Foo if it is not null, else assigns the detached initializer to
            // _Foo and returns that. Each use takes a clone of the identifier, because an AST node
            // can have only one parent.
            var getter = new MethodDeclaration
                             {
                                 Modifiers = Modifiers.Public | Modifiers.Static,
                                 Name = fieldName,
                                 ReturnType = type.Clone(),

                                 Body = new BlockStatement
                                            {
                                                field.NotEqual(new NullReferenceExpression()).Conditional(field.Clone(), field.Clone().Assign(initExpr.Detach())).Return()
                                            }
                             }.WithAnnotation(MethodSemantic.Getter);

            fieldDeclaration.DeclaringType().Members.Add(getter);

            // Readonly fields get only the getter. Others also get a setter that writes 'value'
            // straight to the backing field without running the initializer.
            if (!fieldDefinition.IsInitOnly)
            {
                var paramDecl = new ParameterDeclaration(type.Clone(), "value");
                var setter = new MethodDeclaration
                {
                    Modifiers = Modifiers.Public | Modifiers.Static,
                    Name = fieldName,
                    Parameters = { paramDecl },
                    ReturnType = new PrimitiveType("void"),

                    Body = new BlockStatement
                                                {
                                                    field.Clone().Assign(paramDecl.Reference())
                                                }
                }.WithAnnotation(MethodSemantic.Setter);

                fieldDeclaration.DeclaringType().Members.Add(setter);
            }

            return null;
        }
    }
}
