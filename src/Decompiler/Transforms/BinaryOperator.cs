using System;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	public static class BinaryOperator
	{
		public static BinaryOperatorType ForAssignmentOperator(AssignmentOperatorType op) { throw new NotImplementedException(); }
	}
}
