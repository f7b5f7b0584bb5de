/*
 * Builds ActionScript syntax-tree statements that move values between generated code and the
 * native heap reached through com.unity.UnityNative. Subclasses supply the default memory builder
 * and the unique variable names that every temporary and loop counter uses. Writes first store
 * their value in a temporary and then write that temporary. Objects cross the boundary as integer
 * ids from the marshall map, strings as pointers. Arrays are read from a pointer to a block that
 * starts with its length, copied element by element (or in bulk for bytes), and then the block is
 * freed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler.Services;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms.Marshalling
{
	internal abstract class MarshallingBuilderBase
	{
		private readonly PrimitiveTypeBuilder _primitiveTypeBuilder;
		/// <summary>
		/// Default memory builder, used by MemoryWriteComplexInt and so by reference and enum
		/// writes.
		/// </summary>
		protected abstract UPPReplaceMemoryBuilder UppReplaceMemoryBuilder {get;}

		protected MarshallingBuilderBase(PrimitiveTypeBuilder primitiveTypeBuilder)
		{
			_primitiveTypeBuilder = primitiveTypeBuilder;
		}

		protected VariableDeclarationStatement IntVariableDeclaration(string name, Expression initializer = null)
		{
			return VariableDeclaration(_primitiveTypeBuilder.Int(), name, initializer);
		}

		protected static VariableDeclarationStatement VariableDeclaration(AstType type, string name, Expression initializer = null)
		{
			return new VariableDeclarationStatement(type, name, initializer);
		}

		/// <summary>
		/// The object itself is never written: its marshall map id is written as an int.
		/// </summary>
		protected IEnumerable<Statement> MemoryWriteReference(Expression reference, TypeReference referenceType)
		{
			return MemoryWriteComplexInt(MarshallMapGetId(reference, referenceType));
		}

		/// <summary>
		/// For system types the id is taken for the result of GetClass() on the expression, not for
		/// the expression itself; other types go to getIdForObject directly.
		/// </summary>
		protected static Expression MarshallMapGetId(Expression expression, TypeReference expressionType)
		{
			var getId = Corlib.IsSystemType(expressionType) ? expression.Invoke("GetClass") : expression;
			return UnityNativeMarshallMap("getIdForObject", getId);
		}

		protected IEnumerable<Statement> MemoryWriteComplexInt(Expression expression)
		{
			return MemoryWriteComplexIntUsing(UppReplaceMemoryBuilder, expression);
		}

		protected IEnumerable<Statement> MemoryWriteComplexFloatUsing(UPPReplaceMemoryBuilder builder, Expression expression)
		{
			return MemoryComplexWrite(expression, _primitiveTypeBuilder.Single(), builder.FloatWrite);
		}
		
		protected IEnumerable<Statement> MemoryWriteComplexIntUsing(UPPReplaceMemoryBuilder builder, Expression expression)
		{
			return MemoryComplexWrite(expression, _primitiveTypeBuilder.Int(), builder.IntWrite);
		}
		
		/// <summary>
		/// The temporary is declared as int even though it is written with ByteWrite.
		/// </summary>
		protected IEnumerable<Statement> MemoryWriteComplexByteUsing(UPPReplaceMemoryBuilder builder, Expression expression)
		{
			return MemoryComplexWrite(expression, _primitiveTypeBuilder.Int(), builder.ByteWrite);
		}

		/// <summary>
		/// Declaring the temporary first means the expression is evaluated only once, and the write
		/// refers just to the temporary: for an int expression e this gives an int temporary set to
		/// e, then IntWrite of that temporary.
		/// </summary>
		private IEnumerable<Statement> MemoryComplexWrite(Expression expression, AstType type, Func<Expression, Statement> write)
		{
			var idVar = UniqueVariableDeclarationOf(type, expression);
			yield return idVar;
			yield return write(idVar.Reference());
		}

		protected VariableDeclarationStatement UniqueIntVariableInitializedTo(Expression initializer)
		{
			return IntVariableDeclaration(UniqueVariableName(), initializer);
		}

		protected VariableDeclarationStatement UniqueVariableDeclarationOf(AstType type, Expression initializer)
		{
			return VariableDeclaration(type, UniqueVariableName(), initializer);
		}

		/// <summary>
		/// Turns an id back into its object through getObjectWithId, the reverse of
		/// MarshallMapGetId.
		/// </summary>
		protected static InvocationExpression MarshallMapGetOb(Expression expression)
		{
			return UnityNativeMarshallMap("getObjectWithId", expression);
		}

		private static InvocationExpression UnityNativeMarshallMap(string methodName, Expression reference)
		{
			return UnityNative("marshallmap").Invoke(methodName, reference);
		}

		protected static MemberReferenceExpression UnityNative(string memberName)
		{
			return AstTypeFor("com.unity", "UnityNative").Member(memberName);
		}

		static AstType AstTypeFor(string @namespace, string name)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(@namespace, name, false);
		}

		protected static InvocationExpression UnityNativeFree(Expression e)
		{
			return UnityNative("free").Invoke(e);
		}

		protected static Expression DataPtrFor(string parameterName)
		{
			return DataPtrVariableNameFor(parameterName).ToIdentifier();
		}

		/// <summary>
		/// A parameter named data maps to data_ptr; LengthVariableNameFor gives data_length in the
		/// same way.
		/// </summary>
		protected static string DataPtrVariableNameFor(string parameterName)
		{
			return parameterName + "_ptr";
		}

		/// <summary>
		/// Each call should give a new name, since the temporaries and loop counters built here all
		/// take their names from it and repeated names would make declarations collide.
		/// </summary>
		protected abstract string UniqueVariableName();

		protected Statement LengthVariableDeclarationFor(ParameterDeclaration parameter, Expression initializer)
		{
			return LengthVariableDeclarationFor(parameter.Name, initializer);
		}

		protected VariableDeclarationStatement LengthVariableDeclarationFor(string parameterName, Expression initializer)
		{
			return IntVariableDeclaration(LengthVariableNameFor(parameterName), initializer);
		}

		protected static string LengthVariableNameFor(string name)
		{
			return name + "_length";
		}

		protected static AstType AstTypeFor(TypeReference type)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(type);
		}

		protected static Expression GetStringFromPtr(Expression ptr)
		{
			return UnityNative("get_string_from_ptr").Invoke(ptr);
		}

		/// <summary>
		/// Reads one element at the builder's current position according to its metadata type.
		/// Class elements are int ids resolved through the marshall map and cast back, strings are
		/// int pointers passed to get_string_from_ptr, and structs go through
		/// ValueTypeArrayElementUnmarshalling. Other types throw InvalidOperationException, and
		/// because this is an iterator the throw only happens when the statements are enumerated.
		/// </summary>
		protected IEnumerable<Statement> ArrayElementUnmarshalling(UPPReplaceMemoryBuilder memoryBuilder, Expression array, Expression loopVariable, TypeReference arrayType)
		{
			var arrayElement = array.Indexer(loopVariable);
			var elementType = arrayType.GetElementType();
			switch (elementType.MetadataType)
			{
				case MetadataType.Byte:
					yield return Assignment(arrayElement, memoryBuilder.ByteRead());
					break;
				case MetadataType.Int32:
					yield return Assignment(arrayElement, memoryBuilder.IntRead());
					break;
				case MetadataType.Single:
					yield return Assignment(arrayElement, memoryBuilder.FloatRead());
					break;
				case MetadataType.Class:
					yield return Assignment(arrayElement, MarshallMapGetOb(memoryBuilder.IntRead()).CastTo(elementType));
					break;
				case MetadataType.ValueType:
					foreach (var stmt in ValueTypeArrayElementUnmarshalling(memoryBuilder, arrayElement, elementType)) yield return stmt;
					break;
				case MetadataType.String:
					yield return Assignment(arrayElement, GetStringFromPtr(memoryBuilder.IntRead()));
					break;
				default: 
					throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// The struct is default-initialised in a temporary, filled by UnmarshalFrom at the current
		/// pointer, and then the pointer is moved on by the struct's size so the next element
		/// starts after it; only after that is it stored in the array slot.
		/// </summary>
		private IEnumerable<Statement> ValueTypeArrayElementUnmarshalling(UPPReplaceMemoryBuilder memoryBuilder , IndexerExpression arrayElement , TypeReference elementType)
		{
			var elementAstType = AstTypeFor(elementType);
			var elementValue = UniqueVariableDeclarationOf(elementAstType, DefaultValueBuilder.DefaultValueOf(elementAstType.Clone()));
			yield return elementValue;
			yield return StructMarshallingInvocation(elementValue.Reference(), "UnmarshalFrom", memoryBuilder).ToStatement();
			yield return PtrIncrementBySizeOf(elementType, memoryBuilder);
			yield return Assignment(arrayElement, elementValue.Reference());
		}

		private static Statement Assignment(Expression lhs, Expression rhs)
		{
			return lhs.Assign(rhs).ToStatement();
		}

		protected static Statement PtrIncrementBySizeOf(TypeReference structType, UPPReplaceMemoryBuilder builder)
		{
			return builder.Ptr().PlusAssign(StructMarshallingNodeBuilder.SizeOf(structType)).ToStatement();
		}

		protected static InvocationExpression StructMarshallingInvocation(Expression expression, string methodName, UPPReplaceMemoryBuilder builder)
		{
			return expression.Invoke(methodName, builder.Ptr());
		}

		/// <summary>
		/// The element statements are added before HasOutstandingPtrIncrement is checked, because
		/// building their reads is what can leave an increment pending. Putting it at the end of
		/// the body makes each pass read the next element while the counter runs from 0 to below
		/// array.Length.
		/// </summary>
		protected ForStatement ArrayMarshallingLoop(UPPReplaceMemoryBuilder builder, Expression array, Func<Expression, IEnumerable<Statement>> elementMarshalling)
		{
			var loopVariable = UniqueIntVariableInitializedTo(0.ToExpression());
			var block = new BlockStatement();
			block.AddRange(elementMarshalling(loopVariable.Reference()));
			if (builder.HasOutstandingPtrIncrement)
				block.Add(builder.PtrVariableIncrement());
				
			return new ForStatement
			       {
			       	Initializers = {loopVariable},
			       	Condition = loopVariable.Reference().LessThan(array.Member("Length")),
			       	Iterators = {loopVariable.Reference().PostIncrement().ToStatement()},
			       	EmbeddedStatement = block,
			       };
		}

		/// <summary>
		/// The original pointer and a running copy that reads advance are kept in separate
		/// variables. The length is read as the first int at the pointer, and the length variable
		/// is named after the running pointer variable. A zero pointer skips the whole block, since
		/// the if has no else, and leaves the array variable unassigned.
		/// </summary>
		protected Statement[] ArrayUnmarshallingFor(Expression arrayPtrSource, Expression array, ArrayType arrayType)
		{
			var	arrayPtrVariable = UniqueIntVariableInitializedTo(arrayPtrSource);
			var runningPtrVariable = UniqueIntVariableInitializedTo(arrayPtrVariable.Reference());
			var memoryBuilder = new UPPReplaceMemoryBuilder(runningPtrVariable.VariableName());
			var arrayLengthVariable = LengthVariableDeclarationFor(runningPtrVariable.VariableName(), memoryBuilder.IntRead());

			// Slot four bytes below the current stack pointer, used to pass the original array
			// pointer to free.
			var freeingSizePointer = UniqueIntVariableInitializedTo(CurrentStackPointer().Minus(4));

			// The block declares the length, moves past it, allocates the array, copies the data
			// (bulk from the heap for byte arrays), then writes the original pointer into the
			// stack slot and frees it. This way the memory is released only after everything has
			// been read.
			return new Statement[]
			       {
						arrayPtrVariable,
						runningPtrVariable,
			       		new IfElseStatement(runningPtrVariable.Reference().NotEqual(0.ToExpression()),
			       			new BlockStatement
							{
								arrayLengthVariable,
								memoryBuilder.PtrVariableIncrement(),
								array.Assign(new ArrayCreateExpression {Type = AstTypeFor(arrayType.ElementType),Arguments = {arrayLengthVariable.Reference()}}.WithTypeInformation(arrayType)),
		       					arrayType.IsByteArray() ? ReadBytesFromHeap(array.Clone(), runningPtrVariable.Reference(), arrayLengthVariable.Reference()) : ArrayMarshallingLoop(memoryBuilder, array.Clone(), (loopVariable) => ArrayElementUnmarshalling(memoryBuilder, array.Clone(), loopVariable, arrayType)),
								freeingSizePointer,
								new UPPReplaceMemoryBuilder(freeingSizePointer.VariableName()).IntWrite(arrayPtrVariable.Reference()),
								UnityNativeFree(freeingSizePointer.Reference()),
							}),
			       };
		}

		/// <summary>
		/// The heap position has to be set first, because ByteArray.writeBytes writes at the
		/// current position. Bytes 0 to length of array.elements are copied there.
		/// </summary>
		protected Statement WriteBytesToHeap(Expression array, Expression arrayRunningPtr, Expression lengthVariable)
		{
			return new BlockStatement()
			{
				UnityNative("heap").Member("position").Assign(arrayRunningPtr),
				UnityNative("heap").Invoke("writeBytes", new[] { array.Member("elements"), 0.ToExpression(), lengthVariable }),
			};
		}
		
		/// <summary>
		/// Copies length bytes of the heap, starting at the running pointer, into array.elements,
		/// without moving the heap's position.
		/// </summary>
		private Statement ReadBytesFromHeap(Expression array, Expression arrayRunningPtr, Expression lengthVariable)
		{
			return array.Member("elements").Invoke("writeBytes", new[] { UnityNative("heap"), arrayRunningPtr, lengthVariable }).ToStatement();
		}

		/// <summary>
		/// Writes the enum's value through an int temporary, in the same way as other complex ints.
		/// </summary>
		protected IEnumerable<Statement> MemoryWriteEnum(Expression enumExpression)
		{
			return MemoryWriteComplexInt(EnumMemberReferenceBuilder.Value(enumExpression));
		}

		protected static MemberReferenceExpression CurrentStackPointer()
		{
			return UnityNative("currentSP");
		}
	}
}
