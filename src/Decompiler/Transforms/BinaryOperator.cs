using System;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	public static class BinaryOperator
	{
		/// <summary>
		/// The operator a compound assignment applies: += gives Add, &lt;&lt;= gives ShiftLeft.
		/// </summary>
		public static BinaryOperatorType ForAssignmentOperator(AssignmentOperatorType op)
		{
			var binaryOperator = AssignmentExpression.GetCorrespondingBinaryOperator(op);
			if (binaryOperator == null) throw new ArgumentException("No binary operator for " + op);
			return binaryOperator.Value;
		}
	}
}
