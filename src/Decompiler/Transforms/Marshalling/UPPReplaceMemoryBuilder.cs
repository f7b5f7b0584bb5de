/*
 * Builds the UPPReplace read and write calls used by marshalling code. Memory is addressed as the
 * pointer variable plus an offset that grows with each call. The offset has a constant part,
 * advanced by the byte size of each access, and a list of expressions such as nested struct sizes;
 * both are combined whenever an address is needed. Reset clears both. PtrVariableIncrement folds
 * the whole offset into the pointer and resets, so later addresses count from the moved pointer.
 */
using System.Collections.Generic;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms.Marshalling
{
    class UPPReplaceMemoryBuilder
    {
        private int _currentOffset;
        private readonly List<Expression> _incrementExpressions = new List<Expression>();
        private readonly string _ptrVariableName;

        public UPPReplaceMemoryBuilder(string ptrVariableName)
        {
            _ptrVariableName = ptrVariableName;
        }

        public void Reset()
        {
            _currentOffset = 0;
            _incrementExpressions.Clear();
        }

        public Expression CurrentOffset
        {
            // The stored expressions are cloned before they are combined, so the originals stay
            // unparented and can be reused in later addresses. Example: one size expression S and
            // a constant 4 give S plus 4.
            get { return _incrementExpressions.Count > 0 ? _incrementExpressions.CloneAll().Sum().Plus(_currentOffset) : _currentOffset.ToExpression(); }
        }

        public bool HasOutstandingPtrIncrement
        {
            // Lets PtrPlusOffset emit the bare pointer at offset zero instead of pointer plus
            // zero.
            get { return _incrementExpressions.Count > 0 || _currentOffset > 0; }
        }

        public Statement ByteWrite(Expression value)
        {
            return InvocationOf("writeByte", value, 1);
        }

        public Statement IntWrite(Expression value)
        {
            return InvocationOf("writeInt", value, 4);
        }

        public Statement ShortWrite(Expression value)
        {
            return InvocationOf("writeShort", value, 2);
        }

        /// <summary>
        /// Passes a size of zero, so the next access reuses the same address.
        /// </summary>
        public Statement IntWriteWithoutOffsetIncrement(Expression value)
        {
            return InvocationOf("writeInt", value, 0);
        }

        public Statement FloatWrite(Expression value)
        {
            return InvocationOf("writeFloat", value, 4);
        }

        public Statement DoubleWrite(Expression value)
        {
            return InvocationOf("writeDouble", value, 8);
        }

        public Expression ByteRead()
        {
            return InvocationOf("readByte", 1);
        }

        public Expression ShortRead()
        {
            return InvocationOf("readShort", 2);
        }

        public Expression IntRead()
        {
            return InvocationOf("readInt", 4);
        }

        public Expression FloatRead()
        {
            return InvocationOf("readFloat", 4);
        }

        public Expression DoubleRead()
        {
            return InvocationOf("readDouble", 8);
        }

        private Statement InvocationOf(string methodName, Expression arg, int argSize)
        {
            // The address is taken before the offset advances, so this call uses the field's start
            // and the next call begins right after it. Example: writeInt at offset 4 targets
            // pointer + 4 and moves the offset to 8.
            var invocation = UPPReplaceType().Invoke(methodName, arg, PtrPlusOffset());
            _currentOffset += argSize;
            return invocation.ToStatement();
        }

        private InvocationExpression InvocationOf(string methodName, int argSize)
        {
            var invocation = UPPReplaceType().Invoke(methodName, PtrPlusOffset());
            _currentOffset += argSize;
            return invocation;
        }

        private static AstType UPPReplaceType()
        {
            return ActionScriptAstNodeBuilder.AstTypeFor("upp", "UPPReplace", false);
        }

        public Expression PtrPlusOffset()
        {
            return HasOutstandingPtrIncrement ? (Expression) Ptr().Plus( CurrentOffset) : Ptr();
        }

        public IdentifierExpression Ptr()
        {
            return _ptrVariableName.ToIdentifier();
        }

        public Expression PtrVariableIncrement()
        {
            // Built from the current offset before Reset clears it.
            var ptrVariableIncrement = Ptr().PlusAssign(CurrentOffset);
            Reset();
            return ptrVariableIncrement;
        }

        public void IncrementOffsetBy(Expression expression)
        {
            _incrementExpressions.Add(expression);
        }

        public void IncrementOffsetBy(int offset)
        {
            _currentOffset += offset;
        }
    }
}
