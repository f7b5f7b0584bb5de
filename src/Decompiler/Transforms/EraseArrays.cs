/*
 * Rewrites array types, array creations and element accesses into CLI array runtime calls.
 * Creations become CLIArrayFactory calls chosen by initializer, element type and dimension count.
 * Element access with one index goes through the array's 'elements' member. With more indices it
 * becomes a CLIArray_GetValue or SetValue call that takes an int vector of indices. Children are
 * visited before their parent is rewritten, and typeof expressions are never entered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler.Core;
using cil2as.Decompiler.Services;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	class EraseArrays : ErrorLoggingDepthFirstAstTransform
	{
		/// <summary>
		/// Supplies CLR types for expressions, and every choice among byte, primitive, value-type
		/// and reference-type arrays rests on it.
		/// </summary>
		readonly TypeInference _typeInference;
		/// <summary>
		/// Supplies the int type used to coerce index vectors for multi-index accesses.
		/// </summary>
		private readonly PrimitiveTypeBuilder _primitiveTypeBuilder;

		public EraseArrays(TypeInference typeInference, PrimitiveTypeBuilder primitiveTypeBuilder)
		{
			_typeInference = typeInference;
	        _primitiveTypeBuilder = primitiveTypeBuilder;
		}

		public override object VisitArrayCreateExpression(ArrayCreateExpression arrayObjectCreateExpression, object data)
		{
			base.VisitArrayCreateExpression(arrayObjectCreateExpression, data);
            // With an initializer, the elements go to a factory whatever the element type.
            if (!arrayObjectCreateExpression.Initializer.IsNull)
			{
				arrayObjectCreateExpression.ReplaceWith(NewArrayWithInitializer(arrayObjectCreateExpression));
				return null;
			}

			// Jagged arrays such as 'new int[3][]' carry extra specifiers, so they take the
			// reference-type path even for value-type base elements.
			var arrayCreateExpression = IsArrayOfValueType(arrayObjectCreateExpression)
				? NewArrayOfValueType(arrayObjectCreateExpression)
				: NewArrayOfReferenceType(arrayObjectCreateExpression);
			// The replacement carries the inferred array type as its type annotation.
			arrayObjectCreateExpression.ReplaceWith(arrayCreateExpression.WithTypeInformation(TypeOf(arrayObjectCreateExpression)));
			return null;
		}

		public override object VisitIndexerExpression(IndexerExpression indexerExpression, object data)
		{
			base.VisitIndexerExpression(indexerExpression, data);

			var targetType = TypeOf(indexerExpression.Target);

			// Indexers whose target type is unknown or not an array are left alone.
			if(targetType == null || !targetType.IsArray)
				return null;

            // For a write, the whole assignment is replaced. For example, 'a[i] = v' becomes
            // 'a.elements[i] = v', and 'a[i, j] = v' becomes
            // 'a.CLIArray_SetValue_Object_Vector$1(v, [i, j] coerced to int)'.
            if (indexerExpression.IsBeingAssignedTo())
            {
                indexerExpression.Parent.ReplaceWith(SetValueFor(indexerExpression));
            }
            else if (indexerExpression.Parent.IsIncrementOrDecrement() && IsSingleDimension(indexerExpression))
            {
                // An element incremented or decremented in place is read and written through the
                // elements store itself, since a cast is no operand for ++ or --.
                indexerExpression.ReplaceWith(VisitedNode(() => GetValueFor(indexerExpression)));
            }
            else
            {
                // A plain read casts the raw element, so 'a[i]' becomes '(T)a.elements[i]'. The
                // new node goes through this visitor again before insertion.
                indexerExpression.ReplaceWith(VisitedNode(() => GetValueFor(indexerExpression).CastTo(ElementTypeOf(targetType))));
            }

			return null;
		}

		public override object VisitTypeOfExpression(TypeOfExpression typeOfExpression, object data)
		{
			// don't mess with typeof expressions, therefore don't make them get visited
			return null;
		}

		public override object VisitComposedType(ComposedType composedType, object data)
		{
			base.VisitComposedType(composedType, data);
			var arraySpecifiers = composedType.ArraySpecifiers;
            
			// do nothing if it's not an array
			switch(arraySpecifiers.Count)
			{
				// Zero specifiers means the type is not an array, so it stays.
				case 0:
					return null;
			}

			// A single specifier over a byte base gives the byte-array type. byte[][] has two
			// specifiers and, like int[] or string[], becomes the object-array type.
			composedType.ReplaceWith(IsByteArray(composedType) ? CLIByteArray() : CLIObjectArray());
			return null;
		}

		private static AstNode CLIObjectArray()
		{
            return ActionScriptAstNodeBuilder.CLIObjectArray();
		}

		private static AstNode CLIByteArray()
		{
            return ActionScriptAstNodeBuilder.CLIByteArray();
		}

		private static bool IsByteArray(ComposedType composedType)
		{
			return composedType.ArraySpecifiers.Count < 2
				   && IsByte(composedType.BaseType);
		}

		private static bool IsByte(AstType type)
		{
			// A base type without a type-reference annotation counts as not byte.
			var typeReference = type.OptionalTypeReference();
			return typeReference != null && typeReference.MetadataType == MetadataType.Byte;
		}

		/// <summary>
		/// Runs this visitor over a newly built node before it is returned and inserted.
		/// </summary>
		TNode VisitedNode<TNode>(Func<TNode> producer) where TNode : AstNode
		{
			var node = producer();
			node.AcceptVisitor(this, null);
			return node;
		}

		InvocationExpression NewArrayWithInitializer(ArrayCreateExpression arrayObjectCreateExpression)
		{
			// An initialized creation may carry at most one size argument, and more throws a
			// not-supported error.
			if(arrayObjectCreateExpression.Arguments.Count > 1)
				throw Errors.NotSupported(arrayObjectCreateExpression);
            
            // Byte arrays pass only the elements. Others pass the element typeof first, so 'new
            // string[] {a, b}' becomes NewArrayWithElements(typeof(string), a, b).
            if(IsByteArray(arrayObjectCreateExpression))
				return CLIArrayFactory()
                    .Invoke("NewByteArrayWithElements", arrayObjectCreateExpression.Initializer.Elements.DetachAll());

			return CLIArrayFactory().Invoke(
                "NewArrayWithElements",
                arrayObjectCreateExpression.Initializer.Elements.DetachAll().Prepend(TypeOfExpressionForElementType(arrayObjectCreateExpression)));
		}

		/// <summary>
		/// Returns false when type inference gives no type or a non-array type, and true only for
		/// byte elements.
		/// </summary>
		bool IsByteArray(ArrayCreateExpression arrayObjectCreateExpression)
		{
			var type = TypeOf(arrayObjectCreateExpression);
			if (type == null)
				return false;
			if (!type.IsArray)
				return false;
			return ((ArrayType)type).ElementType.MetadataType == MetadataType.Byte;
		}

		TypeReference TypeOf(Expression expression)
		{
			return _typeInference.TypeOf(expression);
		}

		private bool IsArrayOfValueType(ArrayCreateExpression arrayObjectCreateExpression)
		{
			var elementType = ElementTypeOf(arrayObjectCreateExpression);
			return elementType.IsValueType && arrayObjectCreateExpression.AdditionalArraySpecifiers.Count == 0;
		}

		private TypeReference ElementTypeOf(ArrayCreateExpression arrayObjectCreateExpression)
		{
			return ElementTypeOf(TypeOf(arrayObjectCreateExpression));
		}

		static TypeReference ElementTypeOf(TypeReference arrayType)
		{
			// Throws ArgumentException for any non-array type.
			if(!arrayType.IsArray)
				throw new ArgumentException();
			return ((ArrayType)arrayType).ElementType;
		}

		private Expression NewArrayOfReferenceType(ArrayCreateExpression arrayCreateExpression)
		{
			// One size gives NewArrayWithLength(typeof(T), n), and several give
			// NewArrayWithDimensions(typeof(T), n, m, ...).
			var functionName = IsSingleDimension(arrayCreateExpression) ? "NewArrayWithLength" : "NewArrayWithDimensions";

			return CLIArrayFactory().Invoke(functionName, CLIArrayCreationArgumentsFrom(arrayCreateExpression));
		}

		private static bool IsSingleDimension(ArrayCreateExpression arrayCreateExpression)
		{
			return arrayCreateExpression.Arguments.Count == 1;
		}


		private Expression NewArrayOfValueType(ArrayCreateExpression arrayCreateExpression)
		{
			var elementType = ElementTypeOf(arrayCreateExpression);
			// Primitive elements get a default fill value, while other structs go to
			// NewArrayOfValueType with typeof and sizes.
			if(elementType.IsPrimitive)
				return NewArrayOfPrimitive(arrayCreateExpression, elementType);

			return CLIArrayFactory().Invoke("NewArrayOfValueType", CLIArrayCreationArgumentsFrom(arrayCreateExpression));
		}

		private Expression NewArrayOfPrimitive(ArrayCreateExpression arrayCreateExpression, TypeReference elementType)
		{
			// Example: 'new byte[n]' becomes NewByteArrayWithLength(n), and 'new int[n]' becomes
			// NewArrayOfPrimitive(typeof(int), the default built for int, n).
			if (elementType.MetadataType == MetadataType.Byte)
			{
				return CLIArrayFactory().Invoke("NewByteArrayWithLength", arrayCreateExpression.Arguments.DetachAll());
			}
			return CLIArrayFactory().Invoke("NewArrayOfPrimitive", new Expression[] {TypeOfExpressionForElementType(arrayCreateExpression), DefaultValueBuilder.DefaultValueFor(elementType)}.Concat(arrayCreateExpression.Arguments.DetachAll()));
		}

		IEnumerable<Expression> CLIArrayCreationArgumentsFrom(ArrayCreateExpression arrayCreateExpression)
		{
			// Detaches the size arguments from the creation and puts the element typeof ahead of
			// them.
			return arrayCreateExpression.Arguments.DetachAll().Prepend(TypeOfExpressionForElementType(arrayCreateExpression));
		}

		TypeOfExpression TypeOfExpressionForElementType(ArrayCreateExpression arrayCreateExpression)
		{
			return VisitedNode(() => new TypeOfExpression(AstTypeFor(ElementTypeOf(arrayCreateExpression))));
		}

		static AstType AstTypeFor(TypeReference type)
		{
			return ActionScriptAstNodeBuilder.AstTypeFor(type);
		}

		private static AstType CLIArrayFactory()
		{
			return ActionScriptAstNodeBuilder.CLIArrayFactory();
		}

		private static AstType CLIArray()
		{
			return ActionScriptAstNodeBuilder.CLIArray();
		}

		private Expression GetValueFor(IndexerExpression indexerExpression)
		{
			// One index reads 'target.elements[i]' directly, and several call
			// CLIArray_GetValue_Vector$1 with the indices as an int vector.
			return IsSingleDimension(indexerExpression)
					? RawElementsIndexerFor(indexerExpression)
					: indexerExpression.Target.Detach().Invoke("CLIArray_GetValue_Vector$1", IndicesVectorFor(indexerExpression));
		}

		private Expression SetValueFor(IndexerExpression indexerExpression)
		{
			// SetValue takes the value being written before the index vector.
			return IsSingleDimension(indexerExpression)
					? RawElementsIndexerFor(indexerExpression).Assign(RValueOf(indexerExpression).Detach())
					: indexerExpression.Target.Detach().Invoke("CLIArray_SetValue_Object_Vector$1", RValueOf(indexerExpression).Detach(), IndicesVectorFor(indexerExpression));
		}

		private Expression IndicesVectorFor(IndexerExpression indexerExpression)
		{
			// Wraps the detached indices in an array literal coerced to an array of int.
			return ArrayCoercionBuilder.CoerceToArrayOf(_primitiveTypeBuilder.Int(), ActionScriptAstNodeBuilder.ArrayLiteralWith(indexerExpression.Arguments.DetachAll()));
		}

		static IndexerExpression RawElementsIndexerFor(IndexerExpression indexerExpression)
		{
			return indexerExpression.Target.Detach().Member("elements").Indexer(indexerExpression.Arguments.DetachAll());
		}

		static bool IsSingleDimension(IndexerExpression indexerExpression)
		{
			return indexerExpression.Arguments.Count == 1;
		}

		static Expression RValueOf(IndexerExpression indexerExpression)
		{
			// Casts the parent to an assignment and is called only on the branch guarded by
			// IsBeingAssignedTo. Its right side is the value written.
			return ((AssignmentExpression)indexerExpression.Parent).Right;
		}
	}
}
