/*
 * Rewrites C# enums into sealed classes whose constants are instances, and rewrites enum
 * expressions to match. Enum declarations are replaced wholesale by ConvertEnumToClass. Casts,
 * binary operators and bitwise complements are rewritten after their children, so inner
 * expressions are already converted when the outer node is inspected. Operands are unwrapped to
 * their number with Value, and arithmetic results are wrapped back into an instance with ValueOf,
 * while comparisons, equality, logical operators and string concatenation keep unwrapped results.
 * Types come from the injected TypeInference; where it answers null, casts and operators are left
 * as written, except that an operand of unknown type inside a rewritten binary operator is still
 * unwrapped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.TypeSystem;
using Mono.Cecil;
using cil2as.Decompiler.Services;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
    internal class EraseEnums : ErrorLoggingDepthFirstAstTransform
    {
        /// <summary>
        /// Supplies the AST types for the int and string parameters of the generated ValueOf method
        /// and constructor.
        /// </summary>
        private readonly PrimitiveTypeBuilder _primitiveTypeBuilder;
        /// <summary>
        /// Answers every type query of the rewrites; a null answer means the type is unknown.
        /// </summary>
        private readonly TypeInference _typeInference;

        public EraseEnums(PrimitiveTypeBuilder primitiveTypeBuilder, TypeInference typeInference)
        {
            _primitiveTypeBuilder = primitiveTypeBuilder;
            _typeInference = typeInference;
        }
        
        public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
        {
            // Non-enum types are traversed normally; an enum is rebuilt and its children are not
            // visited, since all its members are replaced.
            if (typeDeclaration.ClassType != ClassType.Enum) return base.VisitTypeDeclaration(typeDeclaration, data);
            
            ConvertEnumToClass(typeDeclaration);

            return null;
        }
        
        public override object VisitCastExpression(CastExpression castExpression, object data)
        {
            // Children are rewritten first, so the operand is already in its converted form when
            // its type is asked for.
            base.VisitCastExpression(castExpression, data);
            
            var expression = castExpression.Expression;
            var expressionType = TypeOf(expression);
            if (expressionType == null) return null;

            if (castExpression.Type.IsEnum())
            {
                // Only numeric sources are converted; a cast to an enum from any other type,
                // including another enum, is kept as written.
                if (expressionType.IsPrimitiveNumber())
                {
                    // For (E)(int)obj the inner object cast is replaced by an Unbox(typeof(E),
                    // obj) call and the outer cast stays; for (E)n the whole cast becomes
                    // E.ValueOf(n).
                    if (IsCastFromObject(expression))
                        castExpression.Expression = 
                            Unbox(castExpression.Type.Clone(), UnboxedExpression(expression).Detach());
                    else
                        castExpression.ReplaceWith(
                            EnumMemberReferenceBuilder.ValueOf(castExpression.Type.Clone(), expression.Detach()));
                }
                    
                return null;
            }

            // (int)e becomes the value access of e; an enum cast to a non-numeric type is left
            // alone.
            if (expressionType.IsEnum() && _typeInference.IsPrimitiveNumber(castExpression.Type))
            {
                castExpression.ReplaceWith(Value(expression));
            }

            return null;
        }

        /// <summary>
        /// Builds the call that receives the enum type as a typeof expression followed by the boxed
        /// value.
        /// </summary>
        private static Expression Unbox(AstType enumType, Expression value)
        {
            return ActionScriptAstNodeBuilder.SystemEnum().Invoke("Unbox", new TypeOfExpression(enumType), value);
        }

        /// <summary>
        /// True only when the expression is itself a cast whose operand has System.Object as
        /// inferred type.
        /// </summary>
        private bool IsCastFromObject(Expression expression)
        {
            var castExpression = expression as CastExpression;
            return castExpression != null && Corlib.IsSystemObject(TypeOf(castExpression.Expression));
        }

        /// <summary>
        /// Precondition: boxing is a CastExpression, as IsCastFromObject checks; anything else
        /// throws InvalidCastException.
        /// </summary>
        private static Expression UnboxedExpression(Expression boxing)
        {
            return ((CastExpression) boxing).Expression;
        }

        public override object VisitBinaryOperatorExpression(BinaryOperatorExpression binaryOperatorExpression, object data)
        {
            base.VisitBinaryOperatorExpression(binaryOperatorExpression, data);

            var binaryOperatorExpressionOperator = binaryOperatorExpression.Operator;

            // Logical and string concatenation keep their operands as members.
            if (IsLogicalOperator(binaryOperatorExpressionOperator)) return null;
            if (IsStringConcat(binaryOperatorExpression)) return null;

            // The enum type is taken from whichever side is an enum, left first, so a number on one
            // side (1 + e) does not hide it.
            var type = TypeOf(binaryOperatorExpression.Left);
            if (type == null || !type.IsEnum()) type = TypeOf(binaryOperatorExpression.Right);
            if (type == null || !type.IsEnum()) return null;

            // Each side is unwrapped on its own; for e + 1 only e gets a value access, while the 1
            // keeps its number type.
            ReplaceByValueAccess(binaryOperatorExpression.Left);
            ReplaceByValueAccess(binaryOperatorExpression.Right);

            // Relational comparisons and equality (by value, as ValueOf makes a new member for a
            // value no constant has, and (flags & F.A) != 0 compares with a number) yield a
            // boolean, so only the operands are unwrapped and no member is rebuilt.
            if (IsComparisonOperator(binaryOperatorExpressionOperator) || IsEqualityComparison(binaryOperatorExpressionOperator)) return null;

            // Arithmetic and bitwise results are wrapped back into an instance, so a | b becomes
            // ValueOf(E, Value(a) | Value(b)) in builder terms. The node is cloned because it is
            // replaced by an expression that contains it.
            binaryOperatorExpression.ReplaceWith(
                EnumMemberReferenceBuilder.ValueOf(type, binaryOperatorExpression.Clone()));

            return null;
        }

        public override object VisitUnaryOperatorExpression(UnaryOperatorExpression unaryOperatorExpression, object data)
        {
            base.VisitUnaryOperatorExpression(unaryOperatorExpression, data);

            // Only the bitwise complement is rewritten; other unary operators on enums are left as
            // written.
            if (unaryOperatorExpression.Operator != UnaryOperatorType.BitNot) return null;

            var type = TypeOf(unaryOperatorExpression.Expression);
            if (type == null || !type.IsEnum()) return null;

            // ~e becomes ValueOf(E, ~Value(e)), so the complement is taken on the number and the
            // result is an instance again.
            var newExpression = new UnaryOperatorExpression(UnaryOperatorType.BitNot, Value(unaryOperatorExpression.Expression));
            unaryOperatorExpression.ReplaceWith(
                    EnumMemberReferenceBuilder.ValueOf(type, newExpression));

            return null;
        }

        /// <summary>
        /// Recurses through the operands: in "x" + e + 1 the outer + has ("x" + e) on its left,
        /// which is a concatenation, so neither + is rewritten.
        /// </summary>
        private bool IsStringConcat(BinaryOperatorExpression binaryOperatorExpression)
        {
            return binaryOperatorExpression.Operator == BinaryOperatorType.Add &&
                   (IsStringOrStringConcat(binaryOperatorExpression.Left) || IsStringOrStringConcat(binaryOperatorExpression.Right));
        }

        private bool IsStringOrStringConcat(Expression expression)
        {
            return IsString(expression) ||
                   expression is BinaryOperatorExpression &&
                    IsStringConcat((BinaryOperatorExpression) expression);
        }

        private bool IsString(Expression e)
        {
            var type = TypeOf(e);
            // An unknown type counts as non-string, so such an addition is treated as arithmetic.
            return type != null && type.MetadataType == MetadataType.String;
        }

        private static bool IsComparisonOperator(BinaryOperatorType binaryOperatorType)
        {
            switch (binaryOperatorType)
            {
                case BinaryOperatorType.GreaterThan:
                case BinaryOperatorType.GreaterThanOrEqual:
                case BinaryOperatorType.LessThan:
                case BinaryOperatorType.LessThanOrEqual:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// A number operand (the 1 of e + 1) is already a value.
        /// </summary>
        private void ReplaceByValueAccess(Expression enumExpression)
        {
            // Operands of unknown type are unwrapped just like enum operands; only an operand
            // known to be of another type is kept.
            var type = TypeOf(enumExpression);
            if (type == null || type.IsEnum()) enumExpression.ReplaceWith(Value(enumExpression));
        }

        private static bool IsEqualityComparison(BinaryOperatorType binaryOperatorType)
        {
            switch (binaryOperatorType)
            {
                case BinaryOperatorType.Equality:
                case BinaryOperatorType.InEquality:
                    return true;

                default:
                    return false;
            }
        }
        
        private static bool IsLogicalOperator(BinaryOperatorType binaryOperatorType)
        {
            switch (binaryOperatorType)
            {
                case BinaryOperatorType.ConditionalAnd:
                case BinaryOperatorType.ConditionalOr:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Clones the operand so the original node can be replaced by a value access that wraps the
        /// copy.
        /// </summary>
        private static Expression Value(Expression enumExpression)
        {
            return EnumMemberReferenceBuilder.Value(enumExpression.Clone());
        }

        private TypeReference TypeOf(Expression expression)
        {
            return _typeInference.TypeOf(expression);
        }

        private void ConvertEnumToClass(TypeDeclaration typeDeclaration)
        {
            // The metadata definition supplies the constant fields and base type; the syntax
            // members are discarded and regenerated from it.
            var typeDefinition = typeDeclaration.Definition();

            typeDeclaration.ClassType = ClassType.Class;
            typeDeclaration.Modifiers |= Modifiers.Sealed;
            // Enum metadata names System.Enum as base type, so the new class derives from the AST
            // type mapped from it.
            typeDeclaration.BaseTypes.Clear();
            typeDeclaration.BaseTypes.Add(AstTypeFor(typeDefinition.BaseType));

            typeDeclaration.Members.RemoveAll();

            // The named constants are the literal fields; the instance value field enums carry in
            // metadata is not literal and is dropped.
            var literalFields = typeDefinition.Fields.Where(field => field.IsLiteral).ToArray();

            // static fields
            var fieldDeclarations =
                literalFields.Select(FieldDeclarationFor)
                             .ToArray();

            // Each constant becomes a public const field of the class's own type, e.g. Red = 1
            // becomes Red initialized with new E("Red", 1). Both arrays keep the same order, which
            // the Zip below relies on to pair each constant with its declaration.
            foreach (var field in fieldDeclarations)
                typeDeclaration.AddChild(field, Roles.TypeMemberRole);

            // ValueOf switches from a number to the matching constant field and, for a number with
            // no constant, returns a new instance named by the number's text, so ValueOf(5) with
            // no constant 5 yields new E("5", 5). The constructor forwards name and value to the
            // base constructor, and the default value is ValueOf(0).
            var additionalMembers = new AttributedNode[]
            {
                // method ValueOf(int)
                new MethodDeclaration
                {
                    Modifiers = Modifiers.Static | Modifiers.Public,
                    Name = "ValueOf",
                    Parameters = {new ParameterDeclaration(_primitiveTypeBuilder.Int(), "$value")},
                    ReturnType = AstTypeFor(typeDefinition),
                    Body = new BlockStatement
                               {
                                   Statements =
                                   {
                                       SwitchStatementFor(
                                           "$value".ToIdentifier(),
                                           literalFields.Zip(
                                               fieldDeclarations,
                                               Tuple.Create)),

                                       ReturnEnumValueFrom(
                                           typeDeclaration,
                                           "$value".ToIdentifier())
                                   }
                               }
                },
                // constructor(string, int)
                new ConstructorDeclaration
                {
                    Parameters =
                    {
                        new ParameterDeclaration(_primitiveTypeBuilder.String(), "$name"),
                        new ParameterDeclaration(_primitiveTypeBuilder.Int(), "$value")
                    },
                    Body = new BlockStatement
                    {
                        Statements =
                        {
                            new BaseReferenceExpression()
                                .Invoke("$name".ToIdentifier(), "$value".ToIdentifier())
                                .ToStatement()
                        }
                    }
                },
                DefaultValueMethodBuilder.DefaultValueMethodFor(typeDeclaration, 
                                                                EnumMemberReferenceBuilder.ValueOf(typeDeclaration.Reference(), 
                                                                                                   0.ToExpression()))
            };

            // Generated members are added after the constant fields.
            foreach (var member in additionalMembers)
                typeDeclaration.AddChild(member, Roles.TypeMemberRole);
        }

        private static Statement ReturnEnumValueFrom(TypeDeclaration typeDeclaration, Expression expression)
        {
            // The argument is used twice, once as receiver of toString and once as the value, so
            // the second use is a clone.
            return new ObjectCreateExpression(
                       typeDeclaration.Reference(),
                       expression.Invoke("toString"),
                       expression.Clone()).Return();
        }

        private static Statement SwitchStatementFor(Expression value, IEnumerable<Tuple<FieldDefinition, FieldDeclaration>> enumFields)
        {
            // One section per constant, each returning its field; with no default section, an
            // unmatched value falls through to the statement after the switch.
            var switchStatement = new SwitchStatement
            {
                Expression = value
            };
            foreach (var enumField in enumFields)
            {
                switchStatement.SwitchSections.Add(new SwitchSection
                {
                    CaseLabels =
                    {
                        new CaseLabel
                        {
                            Expression = enumField.Item1.Constant.ToExpression()
                        }
                    },
                    Statements =
                    {
                        new ReturnStatement
                        {
                            // Each returned field reference carries the pair of metadata field and
                            // declaration as annotation.
                            Expression = enumField.Item2.Reference().WithAnnotation(enumField)
                        }
                    }
                });
            }
            return switchStatement;
        }

        private static AstType AstTypeFor(TypeReference enumType)
        {
            return ActionScriptAstNodeBuilder.AstTypeFor(enumType);
        }

        private static FieldDeclaration FieldDeclarationFor(FieldDefinition enumField)
        {
            FieldDeclaration fieldDeclaration = new FieldDeclaration();
            fieldDeclaration.Variables.Add(new VariableInitializer(enumField.Name, InitializerFor(enumField)));
            // The field's type is the enum class itself, so constants are instances rather than
            // numbers.
            fieldDeclaration.ReturnType = AstTypeFor(enumField.DeclaringType);
            fieldDeclaration.Modifiers = Modifiers.Const | Modifiers.Public; 
            return fieldDeclaration.WithAnnotation(enumField);
        }

        private static Expression InitializerFor(FieldDefinition field)
        {
            // Passes the constant's name as a string and its metadata constant as value, matching
            // the generated (string, int) constructor.
            return new ObjectCreateExpression(
                AstTypeFor(field.DeclaringType), field.Name.ToExpression(), field.Constant.ToExpression());
        }
    }
}
