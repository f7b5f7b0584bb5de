using System.Linq;
using ICSharpCode.NRefactory.CSharp;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	class EraseCompoundAssignmentOperators : DepthFirstAstTransform
	{
		private readonly TypeInference _typeInference;

		public EraseCompoundAssignmentOperators(TypeInference typeInference)
		{
			_typeInference = typeInference;
		}

		public override object VisitAssignmentExpression(AssignmentExpression assignmentExpression, object data)
		{
		    base.VisitAssignmentExpression(assignmentExpression, data);
            // "a op= b" becomes "a = a op b"; the object and indexes of the target that are no
            // plain variable, literal or field read are read once, into temporaries, as the
            // target is written: "a[i++] += b" becomes "a[$0 = i++] = a[$0] + b".
            if (assignmentExpression.Operator != AssignmentOperatorType.Assign)
			{
				var target = assignmentExpression.Left;
				var read = (Expression) target.Clone();
				foreach (var part in target.Children.OfType<Expression>().Zip(read.Children.OfType<Expression>(), (written, reread) => new {written, reread}).ToList())
					part.reread.ReplaceWith(ReadOnce(part.written));
				assignmentExpression.Right.ReplaceWith(new BinaryOperatorExpression(read,
																					 BinaryOperator.ForAssignmentOperator(assignmentExpression.Operator),
																					 assignmentExpression.Right.Clone()));
				assignmentExpression.Operator = AssignmentOperatorType.Assign;
			}

			return null;
		}

		private Expression ReadOnce(Expression part)
		{
			if (EraseNullCoalescingOperators.IsEvaluatedOnceAnyway(part)) return part.Clone();
			var type = _typeInference.TypeOf(part);
			Expression first;
			var value = EraseNullCoalescingOperators.EvaluatedOnce(part, part.Clone(), type != null ? ActionScriptAstNodeBuilder.AstTypeFor(type) : new PrimitiveType("Object"), out first);
			part.ReplaceWith(first.WithTypeInformation(type));
			return value.WithTypeInformation(type);
		}
	}
}
