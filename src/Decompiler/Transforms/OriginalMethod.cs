/*
 * Annotation tying an AST node to a MethodDefinition; For reads it back, giving null when the node
 * has none.
 */
using System;
using ICSharpCode.NRefactory;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	public class OriginalMethod
	{
		public readonly MethodDefinition Method;

		public OriginalMethod(MethodDefinition method)
		{
			Method = method;
		}

		public static MethodDefinition For(AbstractAnnotatable node)
		{
			var annotation = node.Annotation<OriginalMethod>();
			return annotation != null ? annotation.Method : null;
		}
	}
}
