/*
 * Adds Unity-style serialization support to converted types. For each type declaration that
 * qualifies, it generates Deserialize, Serialize and RemapPPtrs methods. It also adds the
 * IDeserializable interface unless the base class already qualifies. VisitTypeDeclaration stores
 * the current type and a base-class flag in fields, and the generator methods read those fields,
 * so they only work right after that setup. Deserialize and Serialize walk the same filtered field
 * list in the same order, picking reader or writer calls by field type and emitting Align after
 * boolean-based fields. RemapPPtrs reassigns every UnityEngine object reference, or array of them,
 * through the remapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler.Services;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using cil2as.Decompiler.Core;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
    internal class ImplementDeserializationSupport : DepthFirstAstTransform
    {
        /// <summary>
        /// Supplies the void return type of the generated methods and the int type of the
        /// array-remapping loop index.
        /// </summary>
        private readonly PrimitiveTypeBuilder _primitiveTypeBuilder;

        /// <summary>
        /// Set for each qualifying type before its members are generated; SerializableFields and
        /// RemappableFields read their fields from it.
        /// </summary>
        private TypeDeclaration _currentType;
        /// <summary>
        /// When true, the generated methods become overrides that call the base method first, and
        /// the interface is not declared again.
        /// </summary>
        private bool _baseClassShouldImplementIDeserializable;

        /// <summary>
        /// These names are used both as the declared parameter names and as identifiers inside the
        /// generated bodies, so the two always match.
        /// </summary>
        private const string ReaderParameter = "reader";
        private const string WriterParameterName = "writer";
        private const string RemapperParameterName = "remapper";

        public ImplementDeserializationSupport(PrimitiveTypeBuilder primitiveTypeBuilder)
        {
            _primitiveTypeBuilder = primitiveTypeBuilder;
        }

        public override object VisitTypeDeclaration(TypeDeclaration typeDeclaration, object data)
        {
            // The base visit runs before _currentType is set, so any nested declaration it reaches
            // cannot replace the current type while this type's members are being generated.
            base.VisitTypeDeclaration(typeDeclaration, data);

            // Types that do not qualify are left unchanged, and _currentType keeps whatever value
            // it had before.
            if (!ShouldImplementIDeserializable(typeDeclaration.Definition()))
                return null;

            _currentType = typeDeclaration;
            _baseClassShouldImplementIDeserializable =
                ShouldImplementIDeserializable(typeDeclaration.Definition().BaseType);
            // Only the first qualifying class in an inheritance chain declares the interface;
            // qualifying subclasses get it through their base class.
            if (!_baseClassShouldImplementIDeserializable)
            {
                _currentType.BaseTypes.Add(
                    AstTypeFor("UnityEngine.Serialization", "IDeserializable", isInterface: true));
                
            }

            _currentType.Members.Add(DeserializeImplementation());
            _currentType.Members.Add(SerializeImplementation());
            _currentType.Members.Add(RemapPPtrsImplementation());
            return null;
        }

        /// <summary>
        /// The checks run in order and the first rejection wins. Enums, System.Object, anything
        /// under "System." and structs outside "UnityEngine." are refused before any positive test.
        /// For example, a struct in a game namespace marked [Serializable] is still rejected by the
        /// struct check.
        /// </summary>
        private static bool ShouldImplementIDeserializable(TypeReference typeDeclaration)
        {
            if (typeDeclaration.IsEnum())
                return false;

            if (typeDeclaration.MetadataType == MetadataType.Object)
                return false;

            // This prefix also covers System.Collections.Generic.List`1, so a list type never
            // qualifies by itself; lists are handled as collections instead.
            if (typeDeclaration.FullName.StartsWith("System."))
                return false;
                
            if (typeDeclaration.IsStruct() && !typeDeclaration.FullName.StartsWith("UnityEngine."))
                return false;
            
            // The IsSerializable test needs the type to resolve to a definition, unlike the
            // predicate calls around it.
            return UnityEngineTypePredicates.IsMonoBehaviour(typeDeclaration)
                || UnityEngineTypePredicates.IsScriptableObject(typeDeclaration)
                || typeDeclaration.CheckedResolve().IsSerializable
                || UnityEngineTypePredicates.ShouldHaveHadSerializableAttribute(typeDeclaration);
        }

        /// <summary>
        /// A field is kept only if it is an instance, non-const field without NonSerialized and its
        /// type is serializable. It must also be public, marked SerializeField, or declared in a
        /// UnityEngine value type. UnityScript arrays are excluded last.
        /// </summary>
        private static bool IsSerializableField(FieldDeclaration field)
        {
            if (field.IsStatic() || field.IsConst() || HasNotSerializedAttribute(field))
                return false;

            if (!IsFieldTypeSerializable(TypeOf(field)))
                return false;

            if (!field.IsPublic() && !HasSerializeFieldAttribute(field) && !ShouldHaveHadAllFieldsPublic(field))
                return false;

            if (TypeOf(field).FullName == "UnityScript.Lang.Array")
                return false;

            return true;
        }

        private static bool ShouldHaveHadAllFieldsPublic(FieldDeclaration field)
        {
            // Fields of UnityEngine value types are accepted regardless of accessibility, so their
            // private fields are serialized too.
            return field.Annotation<FieldDefinition>().DeclaringType.IsUnityEngineValueType();
        }

        private MethodDeclaration DeserializeImplementation()
        {
            var methodBody = new BlockStatement();

            // Field order here must match SerializeImplementation, because the reader consumes
            // values in the order the writer produced them.
            foreach (var field in SerializableFields())
            {
                AddReadImplementationFor(field, methodBody);
                if(DoesSerializingTypeRequireAlign(TypeOf(field)))     
                    AddAlignInvocation(methodBody, ReaderParameter.ToIdentifier());
            }
            return NewSerializationMethodDeclaration("Deserialize", "SerializedStateReader", ReaderParameter, methodBody);
        }

        private static void AddAlignInvocation(BlockStatement methodBody, IdentifierExpression serializerExpression)
        {
            methodBody.Add(serializerExpression.Invoke("Align"));
        }

        /// <summary>
        /// Booleans need alignment, and so do arrays or lists whose element type needs it, checked
        /// recursively. For example, bool[] and List&lt;bool&gt; give true, while int and
        /// List&lt;int&gt; give false. The &amp;&amp; short-circuits for non-collections, so
        /// ElementTypeOfCollection never sees a type it would reject.
        /// </summary>
        private static bool DoesSerializingTypeRequireAlign(TypeReference typeRef)
        {
            if (typeRef.MetadataType == MetadataType.Boolean)
                return true;

            return IsSupportedCollection(typeRef) && DoesSerializingTypeRequireAlign(ElementTypeOfCollection(typeRef));
        }

        /// <summary>
        /// Cases are tested in order and the first match emits the assignment. Arrays and lists
        /// come before primitives, and enums are read as ints and converted through the enum's
        /// value conversion. Any type matching no case throws.
        /// </summary>
        private static void AddReadImplementationFor(FieldDeclaration field, BlockStatement methodBody)
        {
            var fieldRef = field.Reference();
            var readerRef = ReaderParameter.ToIdentifier();
            
            // A ComposedType field type is treated as an array here; its BaseType is the element
            // type.
            var arrayType = field.ReturnType as ComposedType;
            if (arrayType != null)
            {
                methodBody.AddAssignment(fieldRef, ReadArrayInvocation(arrayType, readerRef));
                return;
            }

            if (IsGenericList(field.ReturnType))
            {
                methodBody.AddAssignment(fieldRef, ReadListInvocation( field.ReturnType, readerRef));
                return;
            }

            if (field.ReturnType is PrimitiveType)
            {
                methodBody.AddAssignment(fieldRef, readerRef.Invoke(ReaderMethodNameFor(field.ReturnType)));
                return;
            }

            if (TypeOf(field).ShouldHaveHadSerializableAttribute())
            {
                // The field is first set to a default instance, then ReadIDeserializable fills
                // that instance in place; its return value is not assigned.
                methodBody.AddAssignment(fieldRef, field.ReturnType.Clone().DefaultValueOf());
                methodBody.Add(readerRef.Invoke("ReadIDeserializable", fieldRef.Clone()));
                return;
            }

            if (field.ReturnType.IsEnum())
            {
                methodBody.AddAssignment(fieldRef, field.ReturnType.Clone()
                    .ValueOf(readerRef.Invoke("ReadInt")));
                return;
            }

            if (IsUnityEngineObject(TypeOf(field)))
            {
                methodBody.AddAssignment(fieldRef, readerRef.Invoke("ReadUnityEngineObject")
                    .CastTo(field.ReturnType.Clone()));
                return;
            }

            if (TypeOf(field).IsAnimationCurve())
            {
                methodBody.AddAssignment(fieldRef, readerRef.Invoke("ReadAnimationCurve"));
                return;
            }
            if (TypeOf(field).CheckedResolve().IsSerializable)
            {
                // Here a default value is passed to ReadIDeserializable and the returned object is
                // cast back to the field type and assigned.
                methodBody.AddAssignment(fieldRef, readerRef.Invoke("ReadIDeserializable", field.ReturnType.Clone().DefaultValueOf())
                    .CastTo(field.ReturnType.Clone()));
                return;
            }

            throw Errors.NotSupported(field, "Cannot serialize fieldtype of " + field.ReturnType);
        }

        private static InvocationExpression ReadListInvocation(AstType listType, IdentifierExpression readerRef)
        {
            var elementType = GenericArgumentTypeOf(listType);
            return ReadCollectionInvocation(elementType, readerRef, "List");
        }

        /// <summary>
        /// The raw collection read is wrapped in CLIArray.TakeOwnership together with the element
        /// type, producing the array value the field is assigned.
        /// </summary>
        private static InvocationExpression ReadArrayInvocation(ComposedType arrayType, IdentifierExpression readerRef)
        {
            var invocation = ReadCollectionInvocation(arrayType.BaseType, readerRef, "Array");
            return CLIArray().Invoke("TakeOwnership", new TypeOfExpression(arrayType.BaseType.Clone()), invocation);
        }

        private static AstType CLIArray()
        {
            return ActionScriptAstNodeBuilder.CLIArray();
        }

        /// <summary>
        /// The reader method name is the prefix plus "List" or "Array". Enum elements get ReadEnum*
        /// with the enum's value function. Qualifying non-UnityEngine-object elements get
        /// ReadIDeserializable* with a default-value function. Anything else gets Read* with the
        /// per-element reader method; a List&lt;float&gt; gives reader.ReadList(reader.ReadFloat).
        /// </summary>
        private static InvocationExpression ReadCollectionInvocation(AstType elementType, IdentifierExpression readerRef, String collectionType)
        {
            if (elementType.IsEnum())
            {
                return readerRef.Invoke("ReadEnum" + collectionType, EnumMemberReferenceBuilder.ValueOfFunction(elementType.Clone()));
            }

            if (ShouldImplementIDeserializable(elementType.MandatoryTypeReference())  && !elementType.IsUnityEngineObject())
            {
                return readerRef.Invoke("ReadIDeserializable" + collectionType, DefaultValueBuilder.DefaultValueFunctionReferenceFor(elementType.Clone()));
            }
            
            return readerRef.Invoke("Read" + collectionType, readerRef.Clone().Member(ReaderMethodNameFor(elementType)));
        }

        /// <summary>
        /// Mirrors DeserializeImplementation field for field, including Align after the same
        /// fields, so written and read layouts stay in step.
        /// </summary>
        private MethodDeclaration SerializeImplementation()
        {
            var methodBody = new BlockStatement();

            foreach (var field in SerializableFields())
            {
                methodBody.Add(WriteInvocationFor(field));
                if(DoesSerializingTypeRequireAlign(TypeOf(field)))
                    AddAlignInvocation(methodBody, WriterParameterName.ToIdentifier());
                    
            }
             
            return NewSerializationMethodDeclaration("Serialize", "SerializedStateWriter", WriterParameterName, methodBody);
        }

        /// <summary>
        /// Arrays are passed through CLIArray.ElementsOf before writing, and enums are written as
        /// their int value. Every other type goes through WriterMethodNameFor, which throws for
        /// unsupported types.
        /// </summary>
        private static Expression WriteInvocationFor(FieldDeclaration field)
        {
            var writerRef = WriterParameterName.ToIdentifier();
            var arrayType = field.ReturnType as ComposedType;
            if (arrayType != null)
            {
                return WriteCollectionInvocation("Array", arrayType.BaseType, writerRef,
                                                 CLIArray().Invoke("ElementsOf", field.Reference()));
            }

            if (IsGenericList(field.ReturnType))
            {
                return WriteCollectionInvocation("List", GenericArgumentTypeOf(field.ReturnType), writerRef, field);
            }

            if (field.ReturnType.IsEnum())
            {
                return writerRef.Invoke("WriteInt", EnumMemberReferenceBuilder.Value(field.Reference()));
            }

            return writerRef.Invoke(WriterMethodNameFor(field.ReturnType), field.Reference());
        }

        /// <summary>
        /// Convenience overload that turns the field into a reference expression before building
        /// the collection write.
        /// </summary>
        private static Expression WriteCollectionInvocation(string writeMethodSuffix,
                                                                                AstType elementType, 
                                                                                Expression writerRef,
                                                                                FieldDeclaration field)
        {
            return WriteCollectionInvocation(writeMethodSuffix, elementType, writerRef, field.Reference());
            
        }

        /// <summary>
        /// Uses the same naming scheme as ReadCollectionInvocation, so each WriteX has a matching
        /// ReadX. Only the plain case passes the per-element writer method.
        /// </summary>
        private static Expression WriteCollectionInvocation(string writeMethodSuffix,
                                                                                AstType elementType,
                                                                                Expression writerRef,
                                                                                Expression fieldRef)
        {
            if (elementType.IsEnum())
            {
                return writerRef.Invoke("WriteEnum" + writeMethodSuffix, fieldRef);
            }

            if (ShouldImplementIDeserializable(elementType.MandatoryTypeReference()) && !elementType.IsUnityEngineObject())
            {
                return writerRef.Invoke("WriteIDeserializable" + writeMethodSuffix, fieldRef);
            }

            return writerRef.Invoke("Write" + writeMethodSuffix, fieldRef, writerRef.Clone().Member(WriterMethodNameFor(elementType)));
        }

        /// <summary>
        /// Builds a public void method taking one parameter of type
        /// UnityEngine.Serialization.&lt;simpleParameterTypeName&gt;.
        /// </summary>
        private MethodDeclaration NewSerializationMethodDeclaration(string methodName, string simpleParameterTypeName, string parameterName, BlockStatement methodBody)
        {
            var method = ActionScriptAstNodeBuilder.NewPublicMethod(methodName, 
                                                      AstTypeFor("UnityEngine.Serialization", simpleParameterTypeName),
                                                      parameterName, 
                                                      methodBody,
                                                      _primitiveTypeBuilder.Void());
            if (_baseClassShouldImplementIDeserializable)
            {
                method.Modifiers |= Modifiers.Override;
                // The base call is inserted at the front of the body, so base-class fields are
                // handled before this type's own fields.
                methodBody.InsertFirst(new BaseReferenceExpression().Invoke(methodName, parameterName.ToIdentifier()));
            }

            return method;
        }

        private MethodDeclaration RemapPPtrsImplementation()
        {
            var methodBody = new BlockStatement();
            // The method is created before the loop because array remapping asks it for a unique
            // name for the loop index.
            var method = NewSerializationMethodDeclaration("RemapPPtrs", "PPtrRemapper", RemapperParameterName, methodBody);
            foreach (var field in RemappableFields())
            {

                // Array fields (a ComposedType) are remapped element by element; any other
                // remappable field, named simply or qualified, is a single object reference.
                if (!(field.ReturnType is ComposedType))
                {
                    methodBody.Add(RemappingStatementForSimpleField(field));
                }
                else
                {
                    methodBody.Add(RemappingStatementForArrayField(field, method));
                }
            }
            return method;
        }

        private Statement RemappingStatementForArrayField(FieldDeclaration field, MethodDeclaration method)
        {
            // The index variable's name comes from the method's UniqueName, not a fixed
            // identifier.
            var index = method.UniqueName().ToIdentifier();
            // The null check guards the Length access; there is no else branch, so a null array is
            // left as it is.
            return new IfElseStatement(
                field.Reference().NotEqual(new NullReferenceExpression()),
                new BlockStatement()
                {
                    Statements =
                    {
                        new ForStatement()
                        {
                            Initializers = { new VariableDeclarationStatement(_primitiveTypeBuilder.Int(), index.Identifier, 0.ToExpression()) },
                            Condition = index.LessThan(field.Reference().Member("Length")),
                            Iterators = { new UnaryOperatorExpression(UnaryOperatorType.Increment, index.Clone()).ToStatement() },
                            EmbeddedStatement = new BlockStatement() {
                                Statements =
                                {
                                    Assignment((field.Reference().Indexer(index.Clone())),
                                                RemapperInvocation(field.Reference().Indexer(index.Clone()),
                                                ((ComposedType)field.ReturnType).BaseType))
                                }
                            }
                        }
                    }
                },
                null);
        }

        private static Statement RemappingStatementForSimpleField(FieldDeclaration field)
        {
            // Produces field = (FieldType) remapper.GetNewInstanceToReplaceOldInstance(field).
            return Assignment(field.Reference(), RemapperInvocation(field.Reference(), field.ReturnType));
        }

        private static CastExpression RemapperInvocation(Expression oldInstanceExpression, AstType expectedType)
        {
            // The remapper's result is cast back to the expected type so it can be assigned to the
            // field or array element.
            return RemapperParameterName.ToIdentifier()
                                        .Invoke("GetNewInstanceToReplaceOldInstance", oldInstanceExpression)
                                        .CastTo(expectedType.Clone());
        }

        /// <summary>
        /// Unlike IsSerializableField, this does not check static, const or NonSerialized, and it
        /// only matches direct UnityEngine objects or arrays of them, not lists.
        /// </summary>
        private static bool IsRemappable(FieldDeclaration field)
        {
            return (field.IsPublicInstanceMember() || HasSerializeFieldAttribute(field)) && IsUnityEngineObjectOrArrayOf(field);
        }

        private static bool IsUnityEngineObjectOrArrayOf(FieldDeclaration field)
        {
            var type = TypeOf(field);
            return IsUnityEngineObject(type) || type.IsArrayOfTypeWhich(IsUnityEngineObject);
        }

        private static bool IsUnityEngineObject(TypeReference fieldType)
        {
            return UnityEngineTypePredicates.IsUnityEngineObject(fieldType);
        }

        private static string ReaderMethodNameFor(AstType astType)
        {
            return "Read" + MethodSuffixFor(astType);
        }

        private static string WriterMethodNameFor(AstType astType)
        {
            return "Write" + MethodSuffixFor(astType);
        }

        /// <summary>
        /// Primitive keywords are Pascal-cased, so "int" gives "Int" and "string" gives "String".
        /// Other types are resolved and tested in order: UnityEngine object, then qualifying type,
        /// then AnimationCurve; anything else throws.
        /// </summary>
        private static string MethodSuffixFor(AstType astType)
        {
            var primitiveType = astType as PrimitiveType;
            if (primitiveType != null)
            {
                return (primitiveType.Keyword.ToPascalCase());
            }

            var typeDef = astType.MandatoryTypeReference().CheckedResolve();
            if (IsUnityEngineObject(typeDef))
            {
                return "UnityEngineObject";
            }

            if (ShouldImplementIDeserializable(typeDef))
            {
                return "IDeserializable";
            }

            if (UnityEngineTypePredicates.IsAnimationCurve(typeDef))
            {
                return "AnimationCurve";
            }

            throw Errors.NotSupported(astType, "MethodSuffixFor " + astType + " not implemented");
        }

        private static bool IsFieldTypeSerializable(TypeReference fieldType)
        {
            // A field type passes if it is serializable itself or is an array or List<T> of such a
            // type; nested collections fail because the element test does not accept collections.
            return IsTypeSerializable(fieldType) || IsCollectionOfSerializableType(fieldType);
        }

        private static bool IsTypeSerializable(TypeReference fieldType)
        {
            return IsSerializablePrimitive(fieldType) ||
                   fieldType.IsEnum() || IsUnityEngineObject(fieldType) ||
                   UnityEngineTypePredicates.IsAnimationCurve(fieldType) ||
                   ShouldImplementIDeserializable(fieldType);
        }

        private static bool IsSerializablePrimitive(TypeReference fieldType)
        {
            var metadata = fieldType.MetadataType;

            // Only float, double, int, bool and string are accepted, so fields of types such as
            // long or byte are skipped entirely.
            switch (metadata)
            {
                case MetadataType.Single:
                case MetadataType.Double:
                case MetadataType.Int32:
                case MetadataType.Boolean:
                case MetadataType.String:
                    return true;
                default:
                    return false;
            }
        }

        private static bool IsCollectionOfSerializableType(TypeReference fieldType)
        {
            if(!IsSupportedCollection(fieldType))
                return false;
            var itemType = ElementTypeOfCollection(fieldType);
            return (IsTypeSerializable(itemType));
        }

        /// <summary>
        /// Callers check IsSupportedCollection first; any other type throws ArgumentException.
        /// </summary>
        private static TypeReference ElementTypeOfCollection(TypeReference type)
        {
            var arrayType = type as ArrayType;
            if (arrayType != null)
                return arrayType.ElementType;

            if (IsGenericList(type))
                return ((GenericInstanceType) type).GenericArguments.Single();

            throw new ArgumentException();
        }

        private static Statement Assignment(Expression left, Expression right)
        {
            return left.Assign(right).ToStatement();
        }

        private IEnumerable<FieldDeclaration> SerializableFields()
        {
            // Filters lazily from _currentType at each call. Deserialize and Serialize each
            // re-enumerate it and see the same fields in the same order.
            return _currentType.Fields().Where(IsSerializableField);
        }

        private IEnumerable<FieldDeclaration> RemappableFields()
        {
            return _currentType.Fields().Where(IsRemappable);
        }

        private static AstType AstTypeFor(string @namespace, string typeName, bool isInterface = false)
        {
            return ActionScriptAstNodeBuilder.AstTypeFor(@namespace, typeName, isInterface);
        }

        private static bool HasNotSerializedAttribute(FieldDeclaration field) {
            return field.Annotation<FieldDefinition>().IsNotSerialized;
        }

        private static bool HasSerializeFieldAttribute(FieldDeclaration field)
        {
            return FieldAttributes(field).Any(UnityEngineTypePredicates.IsSerializeFieldAttribute);
        }

        private static IEnumerable<TypeReference> FieldAttributes(FieldDeclaration field) {
            return field.Annotation<FieldDefinition>().CustomAttributes.Select(a => a.AttributeType);
        }

        private static AstType GenericArgumentTypeOf(AstType type)
        {
            // Assumes a SimpleType with exactly one type argument; it is only called after
            // IsGenericList has matched.
            return ((SimpleType)type).TypeArguments.Single();
        }

        private static bool IsGenericList(AstType type)
        {
            var type2 = type.OptionalTypeReference();
            // An AST type with no attached type reference is never treated as a list.
            return type2 != null ? IsGenericList(type2) : false;
        }

        private static bool IsGenericList(TypeReference type)
        {
            // "List`1" is the metadata name, with the generic arity after the backtick; both name
            // and namespace must match.
            return type.Name == "List`1" && type.Namespace == "System.Collections.Generic";
        }

        private static TypeReference TypeOf(FieldDeclaration field) {
            return field.Definition().FieldType;
        }

        private static bool IsSupportedCollection(TypeReference typeRef)
        {
            return typeRef is ArrayType || IsGenericList(typeRef);
        }
    }
}
