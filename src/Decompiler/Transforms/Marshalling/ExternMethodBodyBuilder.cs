/*
 * Generates the ActionScript body for an extern (icall) method. Arguments are written into memory
 * at argsPtr. Strings, arrays, by-ref primitives and structs are first copied into a separately
 * allocated data block. A native function is then called with argsPtr, and the result is read back
 * from native registers. BodyFor runs Filter first, and a refused method gets a body that only
 * throws. Build fills five statement blocks while visiting the return type, this and the
 * parameters, and ConsolidateBody joins them in a fixed order. The shared _uppReplaceMemoryBuilder
 * accumulates the argument write offset, so argsPtr's initializer can only be set once every
 * argument write has been emitted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Configuration;
using cil2as.Decompiler.Core;
using cil2as.Decompiler.Services;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using ICSharpCode.NRefactory.TypeSystem.Implementation;
using ICSharpCode.NRefactory.Utils;
using Mono.Cecil;
using Expression = ICSharpCode.NRefactory.CSharp.Expression;
using Statement = ICSharpCode.NRefactory.CSharp.Statement;

namespace cil2as.Decompiler.Transforms.Marshalling
{
	internal class ExternMethodBodyBuilder : MarshallingBuilderBase
	{
		/// <summary>
		/// Names of generated locals: dataPtr holds the start of the allocated data block,
		/// currentDataPtr walks through it as each value is copied in, and argsPtr is the base that
		/// argument writes are relative to.
		/// </summary>
		private const string DataPtrVariableName = "dataPtr";
		private const string CurrentDataPtrVariableName = "currentDataPtr";
		private const string ArgsPtrVariableName = "argsPtr";

		private readonly MethodDeclaration _method;
		/// <summary>
		/// Writes argument slots at increasing offsets from argsPtr; its accumulated offset decides
		/// argsPtr's initializer in SetArgsPtrInitializer.
		/// </summary>
		private readonly UPPReplaceMemoryBuilder _uppReplaceMemoryBuilder = new UPPReplaceMemoryBuilder(ArgsPtrVariableName);

		private string _returnVariableName;

		/// <summary>
		/// Each helper drops statements into the bucket for when they must run. ConsolidateBody
		/// emits the declaration, data, invocation, post-invocation and return buckets in that
		/// order, whatever order they were filled in.
		/// </summary>
		private readonly BlockStatement _declarationSegment = new BlockStatement();
		private readonly BlockStatement _dataSegment = new BlockStatement();
		private readonly BlockStatement _invocationSegment = new BlockStatement();
		private readonly BlockStatement _postInvocationSegment = new BlockStatement();
		private readonly BlockStatement _returnSegment = new BlockStatement();

		private ExternMethodBodyBuilder(MethodDeclaration method, PrimitiveTypeBuilder primitiveTypeBuilder)
			: base (primitiveTypeBuilder)
		{
			_method = method;
		}

		protected override UPPReplaceMemoryBuilder UppReplaceMemoryBuilder
		{
			get { return _uppReplaceMemoryBuilder; }
		}

		protected override string UniqueVariableName()
		{
			return _method.UniqueName();
		}

		private string ReturnValueVariableName
		{
			// Created on first use and cached, so the struct return buffer, its local declaration
			// and the final return all use the same identifier.
			get { return _returnVariableName ?? (_returnVariableName = UniqueVariableName()); }
		}

		public static BlockStatement BodyFor(MethodDeclaration method, PrimitiveTypeBuilder primitiveTypeBuilder)
		{
			// Entry point: a generated body when Filter accepts the method's definition, otherwise
			// a body that throws.
			return IsSupportedMethod(method)
				? new ExternMethodBodyBuilder(method, primitiveTypeBuilder).Build()
				: UnsupportedMethodBody();
		}

		private static bool IsSupportedMethod(MethodDeclaration method)
		{
			return Filter(method.Definition()).HasBeenAccepted;
		}

		public static BlockStatement UnsupportedMethodBody()
		{
			// Body for refused methods: a single statement that throws at run time.
			return new BlockStatement {ActionScriptAstNodeBuilder.ThrowError()};
		}

		private MethodDefinition MethodDefinition
		{
			get { return _method.Annotation<MethodDefinition>(); }
		}

		private BlockStatement Build()
		{
			// Consolidation must wait until BuildSegments has finished, because argsPtr's
			// initializer and the data pointer declarations are only added at its end.
			BuildSegments();
			return ConsolidateBody();
		}

		private void BuildSegments()
		{
			// Declared without an initializer and placed first in the invocation segment. The
			// initializer is filled in at the end once the total argument offset is known.
			VariableDeclarationStatement argsPrtDeclaration = IntVariableDeclaration(ArgsPtrVariableName, null);
			InvocationSegment(argsPrtDeclaration);
			// A struct return value is passed as a pointer in the first argument slot. The native
			// side fills a data-block area, and after the call UnmarshalFrom copies it into a
			// default-initialized local. The local's declaration is queued before that
			// UnmarshalFrom call so it exists when the call runs.
			if(ReturnTypeReference.IsStruct()) //For struct only !
			{
				InvocationSegment(MemoryWriteInt(DataPtrVariableNameFor(ReturnValueVariableName).ToIdentifier()));
				PostInvocationSegment(ReturnValueDeclaration(DefaultValueBuilder.DefaultValueOf(ReturnType)));
				DeclarationAndDataForStruct(ReturnValueVariableName, ReturnType, true, ReturnValueVariableName.ToIdentifier());
			}	
			// This goes after the optional return buffer and before the parameters. Filter refuses
			// instance methods of structs, so it is written as a reference.
			if (!_method.IsStatic())
			{
				InvocationSegment(MemoryWriteThis());
			}
			// For each parameter, data-block storage is set up first and then its argument slot is
			// written, so slots follow parameter order.
			foreach (var parameter in _method.Parameters)
			{
				DeclarationAndDataFor(parameter);
				InvocationSegment(MemoryWriteFor(parameter));
			}
			InvocationSegment(ExternInvocation());
			UnmarshallReturnValue();
			// Data pointers are declared only when some value needed data-block storage. With an
			// empty declaration segment no block is requested or released, but argsPtr still gets
			// its initializer.
			if(_declarationSegment.IsEmpty())
			{
				SetArgsPtrInitializer(argsPrtDeclaration, CurrentStackPointer());
			}
			else
			{
				SetArgsPtrInitializer(argsPrtDeclaration, CurrentStackPointer());
				DeclareDataPtr();
				DeclareCurrentDataPtr();
			}
		}

		private VariableDeclarationStatement ReturnValueDeclaration(Expression initializer)
		{
			return VariableDeclaration(ReturnType, ReturnValueVariableName, initializer);
		}

		private AstType ReturnType
		{
			get
			{
				return AstTypeFor(ReturnTypeReference);
			}
		}

		/// <summary>
		/// Turns the native result into the method's return value. Every kind accepted by
		/// IsSupportedReturnType has a case here.
		/// </summary>
		private void UnmarshallReturnValue()
		{
			switch (ReturnTypeReference.MetadataType)
			{
				case MetadataType.Void:
					break;
				// Reference results come back as an id in r_g0 and are looked up in the
				// marshalling map.
				case MetadataType.Class:
				case MetadataType.Object:
					Return(ReturnFromObMap());
					break;
				case MetadataType.IntPtr:
				case MetadataType.Char:
				case MetadataType.Int32:
					Return(Registers.r_g0);
					break;
				case MetadataType.Single:
					Return(Registers.f_g0);
					break;
				case MetadataType.Double:
					Return(Registers.d_g0);
					break;
				case MetadataType.Boolean:
					// Booleans come back as an int and any nonzero value is true, so 2 gives true
					// and 0 gives false.
					Return(Registers.r_g0.NotEqual(0.ToExpression()));
					break;
				// Enums are rebuilt from the int in r_g0. Other structs were filled through the
				// return buffer set up in BuildSegments and are returned from that local.
				case MetadataType.ValueType:
					Return(ReturnTypeReference.IsEnum()
						       ? EnumMemberReferenceBuilder.ValueOf(ReturnTypeReference, Registers.r_g0)
						       : ReturnValueVariableName.ToIdentifier());
					break;
				case MetadataType.String:
					Return(GetStringFromPtr(Registers.r_g0));
					break;
				case MetadataType.Array:
					UnmarshallArrayReturnValue();
					break;
				default:
					throw Errors.NotSupported(_method,"return value unmarshalling for " + ReturnTypeReference.ToString());
			}
		}

		private void UnmarshallArrayReturnValue()
		{
			// Declared as null, filled from the native array pointer in r_g0 after the call, then
			// returned.
			var returnValueNodes = ReturnValueDeclaration(Null());

			PostInvocationSegment(returnValueNodes);
			PostInvocationSegment(ArrayUnmarshallingFor(Registers.r_g0, returnValueNodes.Reference(), (ArrayType) ReturnTypeReference));
			Return(returnValueNodes.Reference());
		}

		private void Return(Expression reference)
		{
			// Only one return statement may be emitted; a second call throws.
			if(_returnSegment.Children.Any())
			{
				throw new InvalidOperationException();
			}
			_returnSegment.Add(reference.Return());
		}

		private TypeReference ReturnTypeReference { get { return MethodDefinition.ReturnType; } }

		private void SetArgsPtrInitializer(VariableDeclarationStatement argsPtrDeclaration, Expression stackPtr)
		{
			// When writes advanced the offset without a pointer increment, the stack pointer is
			// reduced by that offset so the argument area starts at argsPtr. For example, a
			// leftover offset of 12 gives argsPtr = stack pointer minus 12.
			argsPtrDeclaration.Variables.Single().Initializer = UppReplaceMemoryBuilder.HasOutstandingPtrIncrement
				                                                    ? stackPtr.Minus(UppReplaceMemoryBuilder.CurrentOffset)
				                                                    : stackPtr;
		}

		private void DeclareCurrentDataPtr()
		{
			// Inserted at the front of the data segment so every per-value pointer taken from
			// currentDataPtr sees it set to the block start.
			_dataSegment.InsertFirst(IntVariableDeclaration(CurrentDataPtrVariableName, DataPtr()));
		}

		private void DeclareDataPtr()
		{
			// DataLength is evaluated before dataPtr is added, so dataPtr is not counted in the
			// size. The release is queued last in the post-invocation segment, after every read
			// back from the block.
			DeclarationSegment(IntVariableDeclaration(DataPtrVariableName,
			                                          UnityNative("GetStorageForDataBlock").Invoke(DataLength())));
			PostInvocationSegment(UnityNative("ReleaseStorageForDataBlock").Invoke(DataPtr()));
		}

		private Expression DataLength()
		{
			// Sums every variable declared in the declaration segment. For example, a string of
			// length 5 and a ref int give length variables 6 and 4, so 10 bytes are requested.
			return _declarationSegment.OfType<VariableDeclarationStatement>().Select(VariableDeclarationStatementExtensions.Reference).Sum();
		}

		private static Expression DataPtr()
		{
			return DataPtrVariableName.ToIdentifier();
		}

		private void DeclarationAndDataFor(ParameterDeclaration parameter)
		{
			// Only strings, by-ref parameters and arrays need data-block storage. Other types fit
			// in their argument slot and are handled by MemoryWriteFor alone.
			var parameterType = TypeOf(parameter);
			switch (parameterType.MetadataType)
			{
				case MetadataType.String:
					DeclarationAndDataForString(parameter);
					break;
				case MetadataType.ByReference:
					// By-ref primitives are copied in and read back; any other by-ref element is
					// handled as a struct holder.
					if (parameterType.GetElementType().IsPrimitive)
					{
						DeclarationAndDataForByRefPrimitive(parameter);
					}
					else
					{
						DeclarationAndDataForStruct(parameter);
					}
					break;
				case MetadataType.Array:
					DeclarationAndDataForArray(parameter);
					break;
			}
		}

		private static bool SupportsIMarshallable(TypeReference parameterType)
		{
			return MarshallingSupport.IsSupported(parameterType.CheckedResolve());
		}

		private void DeclarationAndDataForArray(ParameterDeclaration parameter)
		{
			var arrayType = (ArrayType)TypeOf(parameter);
			// Space for the array: 0 for null, otherwise element count times element size plus 4
			// for the length written first. For example, an int[] of 3 takes 3*4+4 = 16 bytes.
			DeclarationSegment(LengthVariableDeclarationFor(parameter,
			                                                parameter.Reference().Equal(Null()).Conditional(
				                                                0.ToExpression(),
				                                                MarshalledArrayLengthFor(arrayType, parameter.Reference()))));
			var isStringArray = arrayType.ElementType.MetadataType == MetadataType.String;
			// String arrays need a second region for the characters, laid out before the array
			// itself. Its pointer declaration is attached to the parameter so
			// StringArrayElementMarshalling can advance through it.
			if (isStringArray)
			{
				var arrayDataPtrName = UniqueVariableName();
				DeclarationSegment(LengthVariableDeclarationFor(arrayDataPtrName,MarshallerMembers.SizeOfStrings(parameter.Reference())));
				var stringArrayDataPtrDeclaration = DataPtrDeclarationFor(arrayDataPtrName, CurrentDataPtr());
				DataSegment(stringArrayDataPtrDeclaration);
				DataSegment(IncrementCurrentDataPtrBy(LengthVariableFor(arrayDataPtrName)));
				parameter.AddAnnotation(stringArrayDataPtrDeclaration);
			}
			// A null array passes pointer 0 and skips the copy, while currentDataPtr advances by
			// its zero length.
			DataSegment(DataPtrDeclarationFor(parameter.Name,
			                                  parameter.Reference().Equal(Null()).Conditional(
				                                  0.ToExpression(),
				                                  CurrentDataPtr())));
			DataSegment(ArrayMarshallingOf(parameter));
			DataSegment(IncrementCurrentDataPtrBy(LengthVariableFor(parameter)));
		}
			
		private static Expression MarshalledArrayLengthFor(ArrayType arrayType, Expression arrayReference)
		{
			return arrayReference.Member("Length").Times(SizeOfArrayElementIn(arrayType)).Plus(4);
		}

		private static Expression SizeOfArrayElementIn(ArrayType arrayType)
		{
			return SizeOf(arrayType.ElementType);
		}

		/// <summary>
		/// Byte size of one marshalled element. Classes that support IMarshallable are laid out
		/// inline like structs, and other classes take a 4-byte id. Unlisted types throw.
		/// </summary>
		private static Expression SizeOf(TypeReference type)
		{
			switch (type.MetadataType)
			{
				case MetadataType.Byte:
					return 1.ToExpression();
				case MetadataType.Class:
					return SupportsIMarshallable(type.CheckedResolve())
						       ? StructMarshallingNodeBuilder.SizeOf(type)
						       : 4.ToExpression();
				case MetadataType.Single:
				case MetadataType.String:
				case MetadataType.Int32:
				case MetadataType.IntPtr:
					return 4.ToExpression();
				case MetadataType.ValueType:
					return StructMarshallingNodeBuilder.SizeOf(type);
				default:
					throw new InvalidOperationException();
			}
		}

		private Statement ArrayMarshallingOf(ParameterDeclaration parameter)
		{
			var parameterReferenceId = parameter.Reference();
			var dataPtrForParameterExpression = DataPtrFor(parameter.Name);
			// A separate pointer variable and builder start at this array's data pointer, keeping
			// array writes apart from the argsPtr offset.
			var uniqueIdDataPointerDeclaration = UniqueIntVariableInitializedTo(dataPtrForParameterExpression);
			UPPReplaceMemoryBuilder builder = new UPPReplaceMemoryBuilder(uniqueIdDataPointerDeclaration.VariableName());
			var parameterType = (ArrayType)TypeOf(parameter);
			var isByteArray = parameterType.IsByteArray();
			// Expressions used more than once are cloned because an NRefactory node can have only
			// one parent.
			var arrayLenghtMemberExpression = parameterReferenceId.Clone().Member("Length");
			// Generated code writes the length and moves the pointer past it. It then copies a
			// byte array in one call, or loops writing each element. Calling ToArray runs the
			// length writes on the builder before PtrVariableIncrement is called on it.
			return
				new IfElseStatement
					{
						Condition = parameterReferenceId.NotEqual(Null()),
						TrueStatement = Block
							(
							uniqueIdDataPointerDeclaration,
							MemoryWriteComplexIntUsing(builder, arrayLenghtMemberExpression).ToArray(),
							builder.PtrVariableIncrement(),
							isByteArray
								? WriteBytesToHeap(parameterReferenceId.Clone(), uniqueIdDataPointerDeclaration.Reference(), arrayLenghtMemberExpression.Clone())
								: ArrayMarshallingLoop(builder, parameterReferenceId.Clone(),
								                       loopVariable =>
								                       ArrayElementMarshalling(builder, loopVariable, parameter, parameter.Reference(),
								                                               parameterType))
							)
					};
		}

		private IEnumerable<Statement> ArrayElementMarshalling(UPPReplaceMemoryBuilder builder, Expression loopVariable, ParameterDeclaration parameter,
			Expression array, TypeReference arrayType)
		{
			Expression arrayElement = array.Indexer(loopVariable);
			TypeReference elementType = arrayType.GetElementType();
			// Each element is written with the array's own builder according to element type;
			// class elements are stored as their id from the marshalling map.
			switch (elementType.MetadataType)
			{
				case MetadataType.Byte:
					return MemoryWriteComplexByteUsing(builder, arrayElement);
				case MetadataType.Int32:
				case MetadataType.IntPtr:
					return MemoryWriteComplexIntUsing(builder, arrayElement);
				case MetadataType.Single:
					return MemoryWriteComplexFloatUsing(builder, arrayElement);
				case MetadataType.Class:
					return MemoryWriteComplexIntUsing(builder, MarshallMapGetId(arrayElement, elementType));
				case MetadataType.String:
				{
					return StringArrayElementMarshalling(builder, arrayElement, parameter, elementType);
				}
				case MetadataType.ValueType:
					return StructArrayElementMarshalling(builder, elementType, arrayElement);
				default:
					throw new InvalidOperationException();
			}
		}

		private IEnumerable<Statement> StringArrayElementMarshalling(UPPReplaceMemoryBuilder builder, Expression arrayElement, ParameterDeclaration parameter, TypeReference arrayElementType)
		{
			// The element is held in a local so it is read once for both the null test and the
			// copy.
			var elementVar = UniqueVariableDeclarationOf(AstTypeFor(arrayElementType), arrayElement);
			yield return elementVar;

			// Retrieves the string-region pointer declaration attached in
			// DeclarationAndDataForArray. Generated code bumps that variable for each string, so
			// each string is placed after the previous one.
			var stringDataPtrDeclaration = parameter.Annotation<VariableDeclarationStatement>();
			var condition = elementVar.Reference().NotEqual(Null());
			// A non-null string's slot gets the address where its characters are placed, and the
			// region pointer then moves by length plus one; for example, "abc" uses 4 bytes. A
			// null string's slot gets 0.
			var trueStatement = new BlockStatement
				                    {
					                    builder.IntWriteWithoutOffsetIncrement(stringDataPtrDeclaration.Reference()),
					                    PlaceStringOnStack(elementVar.Reference(), stringDataPtrDeclaration.Reference()),
					                    stringDataPtrDeclaration.Reference().PlusAssign(elementVar.Reference().Member("length").Plus(1))
				                    };
			yield return new IfElseStatement
				             {
					             Condition = condition,
					             TrueStatement = trueStatement,
					             FalseStatement = new BlockStatement(){builder.IntWriteWithoutOffsetIncrement(0.ToExpression())}
				             };
			// Both branches write without advancing the offset, so the 4-byte slot is counted once
			// here before the pointer increment.
			builder.IncrementOffsetBy(4.ToExpression());
			yield return builder.PtrVariableIncrement().ToStatement();
		}

		private static IEnumerable<Statement> StructArrayElementMarshalling(UPPReplaceMemoryBuilder builder, TypeReference arrayElementType, Expression arrayElement)
		{
			// Each struct is written at the builder's position, and the pointer then advances by
			// the struct's size.
			yield return StructUnmarshallingOf(arrayElement, builder).ToStatement();
			yield return PtrIncrementBySizeOf(arrayElementType, builder);
		}

		private static InvocationExpression StructUnmarshallingOf(Expression expression, UPPReplaceMemoryBuilder builder)
		{
			return StructMarshallingInvocation(expression, "MarshalTo", builder);
		}

		private static TypeReference TypeOf(ParameterDeclaration parameter)
		{
			return parameter.MandatoryDefinition().ParameterType;
		}

		/// <summary>
		/// Flattens a mix of expressions, statements and statement sequences into one block,
		/// keeping argument order.
		/// </summary>
		private static Statement Block(params object[] objs)
		{
			BlockStatement blockStatement = new BlockStatement();
			blockStatement.AddRange(objs.SelectMany(StatementsFrom));
			return blockStatement;
		}

		private static IEnumerable<Statement> StatementsFrom(object o)
		{
			Expression expression = o as Expression;
			if (expression != null)
			{
				return Cons(expression.ToStatement());
			}
			Statement statement = o as Statement;
			if(statement != null)
			{
				return Cons(statement);
			}
			IEnumerable<Statement> statemnts = o as IEnumerable<Statement>;
			if(statemnts != null)
			{
				return statemnts;
			}
			// Any other argument type throws.
			throw new ArgumentException(String.Format("Unsupported type {0}", o), "o");
		}

		private static NullReferenceExpression Null()
		{
			return new NullReferenceExpression();
		}

		/// <summary>
		/// A by-ref int or float gets its own slot in the data block. Its current value is written
		/// there before the call and read back into the holder after it. The native side receives
		/// that slot's address.
		/// </summary>
		private void DeclarationAndDataForByRefPrimitive(ParameterDeclaration parameter)
		{
			var parameterType = TypeOf(parameter);
			var parameterName = parameter.Name;
			DeclarationSegment(LengthVariableDeclarationFor(parameterName, SizeOf(parameterType.GetElementType())));
			DataSegment(DataPtrDeclarationFor(parameterName));
			DataSegment(ByRefPrimitiveMarshallingOf(parameter));
			PostInvocationSegment(ByRefPrimitiveUnmarshallingOf(parameter));
			DataSegment(IncrementCurrentDataPtrBy(LengthVariableFor(parameterName)));
		}

		private static Expression ByRefPrimitiveUnmarshallingOf(ParameterDeclaration parameter)
		{
			return ByRefMemberReferenceBuilder.Value(parameter.Reference()).Assign(ByRefMemoryReadFor(parameter));
		}

		private static Expression ByRefMemoryReadFor(ParameterDeclaration parameter)
		{
			UPPReplaceMemoryBuilder builder = new UPPReplaceMemoryBuilder(DataPtrVariableNameFor(parameter.Name));
			// A fresh builder over the parameter's data pointer reads from its start, where
			// ByRefPrimitiveMarshallingOf wrote the value. Element types other than int and float
			// throw.
			switch (TypeOf(parameter).GetElementType().MetadataType)
			{
				case MetadataType.Int32:
					return builder.IntRead();
				case MetadataType.Single:
					return builder.FloatRead();
				default:
					throw Errors.NotSupported(parameter);
			}
		}

		private IEnumerable<Statement> ByRefPrimitiveMarshallingOf(ParameterDeclaration parameter)
		{
			var ptrIncrementBuilder = new UPPReplaceMemoryBuilder(DataPtrVariableNameFor(parameter.Name));
			TypeReference elementType = TypeOf(parameter).GetElementType();
			// The holder's value is cast to the element type before being written.
			var expression = ByRefMemberReferenceBuilder.Value(parameter.Reference()).CastTo(AstTypeFor(elementType));
			switch (elementType.MetadataType)
			{
				case MetadataType.Int32:
					return MemoryWriteComplexIntUsing(ptrIncrementBuilder, expression);
				case MetadataType.Single:
					return MemoryWriteComplexFloatUsing(ptrIncrementBuilder, expression);
				default:
					throw Errors.NotSupported(parameter);
			}
		}

		private void DeclarationAndDataForStruct(ParameterDeclaration parameter)
		{
			// PreserveByRefSemantics made the parameter a holder: the struct is its value, a new one
			// for out.
			var value = ByRefMemberReferenceBuilder.Value(parameter.Reference());
			// For out parameters the holder first receives a fresh default struct. That assignment
			// is queued before UnmarshalFrom so the call has an instance to fill.
			var isOut = parameter.MandatoryDefinition().IsOut;
			if (isOut) PostInvocationSegment(value.Clone().Assign(DefaultValueBuilder.DefaultValueOf(AstTypeFor(TypeOf(parameter)))));
			DeclarationAndDataForStruct(parameter.Name, AstTypeFor(TypeOf(parameter)), isOut, value);
		}

		/// <summary>
		/// Reserves struct-sized space. When isOut is false the value is copied in with MarshalTo
		/// before the call; when it is true it is copied back with UnmarshalFrom after the call.
		/// Either way currentDataPtr moves past the space.
		/// </summary>
		private void DeclarationAndDataForStruct(string identifier, AstType type, bool isOut, Expression value)
		{
			DeclarationSegment(LengthVariableDeclarationFor(identifier, StructMarshallingNodeBuilder.SizeOf(type)));
			DataSegment(DataPtrDeclarationFor(identifier));
			if(!isOut)
			{
				DataSegment(StructMarshallingOf(value, identifier));	
			}
			else
			{
				PostInvocationSegment(StructUnmarshallingOf(value, identifier));
			}
			DataSegment(IncrementCurrentDataPtrBy(LengthVariableFor(identifier)));
		}

		private void DeclarationAndDataForString(ParameterDeclaration parameter)
		{
			// String storage is length plus one bytes, or 0 for null. A null string is not copied,
			// and MemoryWriteFor gives its slot 0.
			DeclarationSegment(LengthVariableDeclarationFor(parameter, StringLengthVariableInitializerFor(parameter)));
			DataSegment(DataPtrDeclarationFor(parameter.Name));
			DataSegment(PlaceStringOnStackIfNotNull(parameter));
			DataSegment(IncrementCurrentDataPtrBy(LengthVariableFor(parameter)));
		}

		private static Statement StructMarshallingOf(Expression value, string identifier)
		{
			return MarshallingInvocationFor(value, identifier, "MarshalTo").ToStatement();
		}

		private static InvocationExpression StructUnmarshallingOf(Expression value, string identifier)
		{
			return MarshallingInvocationFor(value, identifier, "UnmarshalFrom");
		}

		private static InvocationExpression MarshallingInvocationFor(Expression value, string identifier, string methodName)
		{
			// The value is cloned so the same holder expression can appear in several statements.
			return value.Clone().Invoke(methodName, DataPtrFor(identifier));
		}

		private static Expression LengthVariableFor(ParameterDeclaration parameter)
		{
			return LengthVariableFor(parameter.Name);
		}

		private static Expression LengthVariableFor(string identifier)
		{
			return LengthVariableNameFor(identifier).ToIdentifier();
		}

		private static Statement IncrementCurrentDataPtrBy(Expression expression)
		{
			return CurrentDataPtr().PlusAssign(expression).ToStatement();
		}

		private Statement DataPtrDeclarationFor(string parameterName)
		{
			return DataPtrDeclarationFor(parameterName, CurrentDataPtr());
		}

		private VariableDeclarationStatement DataPtrDeclarationFor(string parameterName, Expression initializer)
		{
			return IntVariableDeclaration(DataPtrVariableNameFor(parameterName), initializer);
		}

		private static Expression CurrentDataPtr()
		{
			return CurrentDataPtrVariableName.ToIdentifier();
		}

		private static Statement PlaceStringOnStackIfNotNull(ParameterDeclaration parameter)
		{
			return new IfElseStatement
				       {
					       Condition = parameter.Reference().NotEqual(new NullReferenceExpression()),
					       TrueStatement = new BlockStatement
						                       {
							                       Statements = {PlaceStringOnStack(parameter.Reference(), DataPtrFor(parameter.Name))}
						                       }
				       };
		}

		private static Statement PlaceStringOnStack(Expression stringRef, Expression dataPtr)
		{
			return UnityNative("placeStringOnStack").Invoke(stringRef, dataPtr).ToStatement();
		}

		private static Expression StringLengthVariableInitializerFor(ParameterDeclaration parameter)
		{
			return parameter.Reference().NotEqual(new NullReferenceExpression()).Conditional(
				parameter.Reference().Member("length").Plus(1),
				0.ToExpression());
		}

		private void DeclarationSegment(Statement statement) { _declarationSegment.Add(statement); }

		private void DataSegment(Statement statement) { _dataSegment.Add(statement); }
		private void DataSegment(IEnumerable<Statement> statements) { foreach (var s in statements) DataSegment(s); }
		private void InvocationSegment(IEnumerable<Statement> statements) { foreach (var s in statements) InvocationSegment(s); }

		private void InvocationSegment(Statement statement) { _invocationSegment.Add(statement); }

		private void PostInvocationSegment(Expression expression) { _postInvocationSegment.Add(expression); }
		private void PostInvocationSegment(Statement statement) { _postInvocationSegment.Add(statement); }

		/// <summary>
		/// Wraps each expression as a statement; any node that is neither a statement nor an
		/// expression fails the cast.
		/// </summary>
		private void PostInvocationSegment(params AstNode[] nodes)
		{
			_postInvocationSegment.AddRange(nodes.Select(n => n as Statement ?? ((Expression) n).ToStatement()));
		}

		private BlockStatement ConsolidateBody()
		{
			BlockStatement body = new BlockStatement();
			// Nodes are detached from their segment blocks before being added to body, since a
			// node can only have one parent.
			body.AddRange(_declarationSegment.
				Concat(OptimizedDataSegment()).
				Concat(_invocationSegment).
				Concat(_postInvocationSegment).
				Concat(_returnSegment).
				DetachAll());
			return body;
		}

		private IEnumerable<Statement> OptimizedDataSegment()
		{
			// Drops the last data statement. Each data-block helper ends by advancing
			// currentDataPtr, and the final advance is never read. With an empty segment the count
			// is -1 and Take yields nothing.
			return _dataSegment.Take(_dataSegment.Statements.Count - 1);
		}

		private IEnumerable<Statement> MemoryWriteThis()
		{
			// This is written as a reference to the declaring type.
			return MemoryWriteReference(new ThisReferenceExpression(), _method.DeclaringType().Definition());
		}

		private static Expression ReturnFromObMap()
		{
			return MarshallMapGetOb(Registers.r_g0);
		}

		/// <summary>
		/// Writes one parameter's argument slot. Types with data-block storage write the pointer
		/// prepared by DeclarationAndDataFor instead of the value.
		/// </summary>
		private IEnumerable<Statement> MemoryWriteFor(ParameterDeclaration parameter)
		{
			var parameterType = TypeOf(parameter);
			switch (parameterType.MetadataType)
			{
				case MetadataType.Int32:
				case MetadataType.IntPtr:
					return Cons(MemoryWriteInt(parameter.Reference()));
				case MetadataType.Int64:
				case MetadataType.UInt64:
					return MemoryWriteInt64(parameter.Reference());
				case MetadataType.Char:
					return Cons(MemoryWriteInt(parameter.Reference()));
				case MetadataType.Boolean:
					// Booleans are written as 1 or 0.
					return MemoryWriteComplexInt(
					                             parameter.Reference().Conditional(
						                             1.ToExpression(),
						                             0.ToExpression()));
				case MetadataType.Single:
					return Cons(MemoryWriteFloat(parameter.Reference()));
				// Filter lets only enums through by value, so value types are written as enums.
				case MetadataType.ValueType:
					{
						return MemoryWriteEnum(parameter.Reference());
					}
				case MetadataType.Class:
				case MetadataType.Object:
					return MemoryWriteReference(parameter.Reference(), parameterType);
				case MetadataType.ByReference:
				case MetadataType.Array:
					return MemoryWriteDataPtrFor(parameter);
				case MetadataType.String:
					// A null string passes 0 rather than a data pointer.
					return
						MemoryWriteComplexInt(parameter.Reference().NotEqual(Null()).Conditional(
							                      DataPtrFor(parameter.Name),
							                      0.ToExpression()));
				default:
					throw Errors.NotSupported(parameter, "Marshalling for " + parameterType.MetadataType);
			}
		}

		private IEnumerable<Statement> MemoryWriteDataPtrFor(ParameterDeclaration parameter)
		{
			return Cons(MemoryWriteInt(DataPtrFor(parameter.Name)));
		}

		private static IEnumerable<T> Cons<T>(T element)
		{
			yield return element;
		}

		private Statement MemoryWriteFloat(Expression expression)
		{
			return UppReplaceMemoryBuilder.FloatWrite(expression);
		}

		private Statement MemoryWriteInt(Expression expression)
		{
			return UppReplaceMemoryBuilder.IntWrite(expression);
		}

		private Statement MemoryWriteShort(Expression expression)
		{
			return UppReplaceMemoryBuilder.ShortWrite(expression);
		}

		private IEnumerable<Statement> MemoryWriteInt64(IdentifierExpression reference)
		{
			yield return MemoryWriteInt(0.ToExpression());
			yield return MemoryWriteInt(0.ToExpression());
		}

		private Statement ExternInvocation()
		{
			// The native function receives only argsPtr; every argument has already been written
			// relative to it.
			return
				UnityNative(NativeMethodName()).
					Invoke(ArgsPtrVariableName.ToIdentifier()).ToStatement();
		}

		private string NativeMethodName()
		{
			return ICallNamingConventions.ICallNameFor(MethodDefinition);
		}
		
		/// <summary>
		/// Native result locations read after the call: r_g0 for ints, ids and pointers, f_g0 for
		/// floats, d_g0 for doubles.
		/// </summary>
		private static class Registers
		{
			public static MemberReferenceExpression r_g0 { get { return UnityNative("r_g0"); } }

			public static MemberReferenceExpression f_g0 { get { return UnityNative("f_g0"); } }

			public static MemberReferenceExpression d_g0 { get { return UnityNative("d_g0"); } }
		}

		public static FilteringResult Filter(MethodDefinition method)
		{
			// Instance methods of structs are refused first. Parameters are then checked in order,
			// and the first refusal is returned before the return type is examined.
			if (method.DeclaringType.IsValueType && !method.IsStatic)
			{
				return FilteringResult.Refused("it's an extern instance method of a struct");
			}
			var result =
				method.Parameters.Select(FilterParameter).FirstOrDefault(r => !r.HasBeenAccepted);
			if (!result.HasBeenAccepted)
			{
				return result;
			}
			return FilterReturnType(method);
		}

		private static FilteringResult FilterReturnType(MethodDefinition method)
		{
			return IsSupportedReturnType(method.ReturnType);
		}

		/// <summary>
		/// Non-enum structs and arrays are decided by MarshallingSupport; any type not listed is
		/// refused.
		/// </summary>
		private static FilteringResult IsSupportedReturnType(TypeReference returnType)
		{
			switch (returnType.MetadataType)
			{
				case MetadataType.Single:
				case MetadataType.Double:
				case MetadataType.String:
				case MetadataType.Class:
				case MetadataType.IntPtr:
				case MetadataType.Void:
				case MetadataType.Boolean:
				case MetadataType.Char:
				case MetadataType.Int32:
				case MetadataType.Object:
					return FilteringResult.Accepted;
				case MetadataType.ValueType:
					return returnType.IsEnum() ? FilteringResult.Accepted : MarshallingSupport.Filter(returnType);
				case MetadataType.Array:
					return MarshallingSupport.FilterArrayType((ArrayType) returnType);
				default:
					return FilteringResult.Refused("of its return type");
			}
		}

		/// <summary>
		/// Primitive-like types, strings and references are accepted directly. Structs must come by
		/// reference, since only enums are accepted by value.
		/// </summary>
		private static FilteringResult FilterParameter(ParameterDefinition parameter)
		{
			TypeReference parameterType = parameter.ParameterType;
			switch (parameterType.MetadataType)
			{
				case MetadataType.Int32:
				case MetadataType.Int64:
				case MetadataType.UInt64:
				case MetadataType.Single:
				case MetadataType.String:
				case MetadataType.Class:
				case MetadataType.Object:
				case MetadataType.IntPtr:
				case MetadataType.Boolean:
				case MetadataType.Char:
					return FilteringResult.Accepted;
				case MetadataType.ByReference:
					return MarshallingSupport.Filter(parameterType.GetElementType());
				case MetadataType.ValueType:
					return parameterType.IsEnum()
						       ? FilteringResult.Accepted
						       : FilteringResult.Refused("of icall parameter {0} (it's a struct passed by value)",
						                                 parameter.Name);
				case MetadataType.Array:
					return MarshallingSupport.FilterArrayType((ArrayType) parameterType);
				default:
					return FilteringResult.Refused("of icall parameter type '{0}'", parameterType);
			}
		}
	}
}
