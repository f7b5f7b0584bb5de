/*
 * Generates the MarshalTo and UnmarshalFrom methods and a SizeOf constant for a marshalled struct.
 * It walks the struct's fields in declaration order and emits one memory write or read per field.
 * Each field's statement comes from the shared UPPReplaceMemoryBuilder, which addresses memory at
 * the pointer plus a running offset and then advances that offset by the field's size. Offsets are
 * reset at the start of each method, so both methods lay out fields the same way. SizeOf reads the
 * total offset left by the most recently built method, so it only makes sense after BuildMarshalTo
 * or BuildUnmarshalFrom has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler.Services;
using cil2as.Decompiler.Transforms;
using cil2as.Extensions;
using ICSharpCode.Decompiler.Ast;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using Mono.Collections.Generic;
using Errors = cil2as.Decompiler.Core.Errors;

namespace cil2as.Decompiler.Transforms.Marshalling
{
    class MarshallingMethodBuilder : MarshallingBuilderBase
    {
        public static class MethodNames
        {
            public const string MarshalTo = "MarshalTo";
            public const string UnmarshalFrom = "UnmarshalFrom";
        }

        /// <summary>
        /// Name of the generated methods' parameter. The same constant is given to the memory
        /// builder, so the emitted addresses refer to that parameter.
        /// </summary>
        private const string ParameterName = "pointer";
        readonly FieldDeclaration[] _fields;
        private readonly PrimitiveTypeBuilder _primitiveTypeBuilder;
        /// <summary>
        /// The method under construction. UniqueVariableName depends on it, so it only has a value
        /// once BuildMethod has assigned it.
        /// </summary>
        MethodDeclaration _currentMethod;
        /// <summary>
        /// Holds the running offset shared by every field visited during one method build.
        /// </summary>
        readonly UPPReplaceMemoryBuilder _uppReplaceMemoryBuilder = new UPPReplaceMemoryBuilder(ParameterName);

        public MarshallingMethodBuilder(IEnumerable<FieldDeclaration> fields, PrimitiveTypeBuilder primitiveTypeBuilder)
            : base(primitiveTypeBuilder)
        {
            // Copied into an array so that both builds walk the same fields in the same order.
            _fields = fields.ToArray();
            _primitiveTypeBuilder = primitiveTypeBuilder;
        }

        public MethodDeclaration BuildMarshalTo()
        {
            return BuildMethod(MethodNames.MarshalTo, MemoryWriteForField);
        }

        public MethodDeclaration BuildUnmarshalFrom()
        {
            return BuildMethod(MethodNames.UnmarshalFrom, MemoryReadForField);
        }

        private MethodDeclaration BuildMethod(string methodName, Func<FieldDeclaration, Statement> fieldMarshallingFor)
        {
            // Reset first so offsets from an earlier build don't carry over. Example: with fields
            // int, double and byte, the offsets come out as 0, 4 and 12 and the total is 13 in
            // both methods.
            _uppReplaceMemoryBuilder.Reset();
            _currentMethod = NewPublicVoidMethod(methodName);
            // ToList forces the selector to run once per field, in order, so the offsets
            // accumulate as each statement is built.
            var marshallingStatements = _fields.Select(fieldMarshallingFor).ToList();
            // If any field produced a throw, the body becomes that first throw alone and none of
            // the marshalling statements are kept.
            var throwError = marshallingStatements.OfType<ThrowStatement>().FirstOrDefault();
            if (throwError != null)
            {
                _currentMethod.Body.Add(throwError);
            }
            else
            {
                _currentMethod.Body.AddRange(marshallingStatements);
            }
            return _currentMethod;
        }

        private Statement MemoryWriteForField(FieldDeclaration field)
        {
            TypeReference fieldType = TypeOf(field);
            switch (fieldType.MetadataType)
            {
                case MetadataType.Byte:
                    return _uppReplaceMemoryBuilder.ByteWrite((field.Reference()));
                case MetadataType.Boolean:
                    // Booleans go through the int write as 1 for true and 0 for false, matching
                    // the read side, which reads an int and compares it with zero.
                    return BlockFor(MemoryWriteComplexInt(field.Reference().Conditional(1.ToExpression(), 0.ToExpression())));
                case MetadataType.Single:
                    return _uppReplaceMemoryBuilder.FloatWrite((field.Reference()));
                case MetadataType.Double:
                    return _uppReplaceMemoryBuilder.DoubleWrite((field.Reference()));
                case MetadataType.Int32:
                case MetadataType.UInt32:
                case MetadataType.IntPtr:
                    return _uppReplaceMemoryBuilder.IntWrite((field.Reference()));
                case MetadataType.Int16:
                case MetadataType.UInt16:
                    return _uppReplaceMemoryBuilder.ShortWrite((field.Reference()));
                case MetadataType.Char:
                    return _uppReplaceMemoryBuilder.ByteWrite((field.Reference()));
                case MetadataType.ValueType:
                    if (field.ReturnType.IsEnum())
                    {
                        return BlockFor(MemoryWriteEnum(field.Reference()));
                    }
                    // A nested struct marshals itself at the current address. The offset is then
                    // advanced by the struct's size expression rather than by a fixed count.
                    var marshalTo = field.Invoke(MethodNames.MarshalTo, _uppReplaceMemoryBuilder.PtrPlusOffset()).ToStatement();
                    IncrementOffsetBySizeOf(field.ReturnType);
                    return marshalTo;
                case MetadataType.Class:
                    return BlockFor(MemoryWriteReference(field.Reference(), fieldType));
                case MetadataType.String:
                    // Strings take an int slot holding zero, which keeps the 4-byte slot that
                    // MemoryReadForField skips on the read side.
                    return UppReplaceMemoryBuilder.IntWrite(0.ToExpression());
                default:
                    // Unsupported types yield a throw statement instead of an exception, so
                    // BuildMethod can place it in the generated body.
                    return ActionScriptAstNodeBuilder.ThrowError(UnsupportedFieldMessageFor(field).ToExpression());
            }
        }

        private Statement MemoryReadForField(FieldDeclaration field)
        {
            TypeReference fieldType = TypeOf(field);
            // Arrays need a block of statements and take a separate path. Every other type becomes
            // a single assignment expression wrapped as a statement.
            return fieldType.MetadataType == MetadataType.Array
                       ? ArrayUnmarshallingFor(field, fieldType)
                       : MemoryReadExpressionFor(field, fieldType).ToStatement();
        }

        private static TypeReference TypeOf(FieldDeclaration field)
        {
            return field.Definition().FieldType;
        }

        private Statement ArrayUnmarshallingFor(FieldDeclaration field, TypeReference fieldType)
        {
            // The array is introduced by an int read at the current offset, which is passed with
            // the field and its array type to the base-class helper.
            return BlockFor(ArrayUnmarshallingFor(_uppReplaceMemoryBuilder.IntRead(), field.Reference(), (ArrayType) fieldType));
        }

        private Expression MemoryReadExpressionFor(FieldDeclaration field, TypeReference fieldType)
        {
            switch (fieldType.MetadataType)
            {
                case MetadataType.Byte:
                    return field.Assign(_uppReplaceMemoryBuilder.ByteRead());
                case MetadataType.Boolean:
                    return field.Assign(_uppReplaceMemoryBuilder.IntRead().NotEqual(0.ToExpression()));
                case MetadataType.Single:
                    return field.Assign(_uppReplaceMemoryBuilder.FloatRead());
                case MetadataType.Double:
                    return field.Assign(_uppReplaceMemoryBuilder.DoubleRead());
                case MetadataType.Int32:
                case MetadataType.UInt32:
                case MetadataType.IntPtr:
                    return field.Assign(_uppReplaceMemoryBuilder.IntRead());
                case MetadataType.Int16:
                case MetadataType.UInt16:
                    return field.Assign(_uppReplaceMemoryBuilder.ShortRead());
                case MetadataType.Char:
                    return field.Assign(_uppReplaceMemoryBuilder.ByteRead());
                case MetadataType.ValueType:
                    if (field.ReturnType.IsEnum())
                    {
                        // The enum type is cloned because the field's return type node already
                        // belongs to the field declaration, and an AST node can have only one
                        // parent.
                        return field.Assign(EnumMemberReferenceBuilder.ValueOf(field.ReturnType.Clone(), _uppReplaceMemoryBuilder.IntRead()));
                    }
                    // Returned as an invocation rather than an assignment, since the nested struct
                    // fills itself in from the address.
                    var unmarshalFrom = field.Invoke(MethodNames.UnmarshalFrom, _uppReplaceMemoryBuilder.PtrPlusOffset());
                    IncrementOffsetBySizeOf(field.ReturnType);
                    return unmarshalFrom;
                case MetadataType.Class:
                    return field.Assign(MarshallMapGetOb(_uppReplaceMemoryBuilder.IntRead()));
                case MetadataType.String:
                    // The string's 4-byte slot is skipped and the field is set to an empty string,
                    // so string contents are not carried across.
                    _uppReplaceMemoryBuilder.IncrementOffsetBy(4);
                    return field.Assign(string.Empty.ToExpression());
                default:
                    // Unlike the write path, the read path throws at build time for unsupported
                    // types.
                    throw Errors.NotSupported(field, UnsupportedFieldMessageFor(field));
            }
        }

        private static string UnsupportedFieldMessageFor(FieldDeclaration field)
        {
            return string.Format("Marshalling for field of struct with type {0} is not supported " + "({1}.{2}).",
                                 TypeOf(field), field.DeclaringType().Name, field.FieldName());
        }

        private static Statement BlockFor(IEnumerable<Statement> statements)
        {
            return (new BlockStatement()).WithStatements(statements);
        }

        private MethodDeclaration NewPublicVoidMethod(string methodName)
        {
            // Built with the shared ParameterName, so the body's reads and writes refer to this
            // method's own parameter.
            return ActionScriptAstNodeBuilder.NewPublicMethod(methodName, Int(), ParameterName, new BlockStatement(), Void());
        }

        protected override UPPReplaceMemoryBuilder UppReplaceMemoryBuilder { get { return _uppReplaceMemoryBuilder; } }
        protected override string UniqueVariableName()
        {
            return _currentMethod.UniqueName();
        }

        private void IncrementOffsetBySizeOf(AstType valueType)
        {
            _uppReplaceMemoryBuilder.IncrementOffsetBy(StructMarshallingNodeBuilder.SizeOf(valueType));
        }

        private AstType Void()
        {
            return _primitiveTypeBuilder.Void();
        }
        private AstType Int()
        {
            return _primitiveTypeBuilder.Int();
        }

        public AttributedNode SizeOf()
        {
            var sizeOf = new FieldDeclaration();
            // The current offset becomes the constant's initializer. After a build this is the
            // total size, including any nested struct size expressions.
            sizeOf.Variables.Add(new VariableInitializer("SizeOf", _uppReplaceMemoryBuilder.CurrentOffset));
            sizeOf.ReturnType = Int();
            sizeOf.Modifiers = Modifiers.Public | Modifiers.Const;
            return sizeOf;
        }
    }
}
