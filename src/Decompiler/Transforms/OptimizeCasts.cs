/*
 * Simplifies cast expressions after their children are processed, using the supplied type
 * inference for the operand's type. Casts of anonymous methods are left untouched. A cast to
 * System.Object is removed and replaced by its operand. A cast between two primitive numeric types
 * becomes a call on the builtin ActionScript type name mapped from the target type's full name.
 * All other casts stay as they are.
 */
using System;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms
{
	internal class OptimizeCasts : ErrorLoggingDepthFirstAstTransform
	{
		private readonly TypeInference _typeInference;

		public OptimizeCasts(TypeInference typeInference)
		{
			_typeInference = typeInference;
		}

		public override Object VisitCastExpression(CastExpression castExpression, Object data)
		{
			base.VisitCastExpression(castExpression, data);
			if (IsAnonymousMethod(castExpression.Expression))
			{
				return null;
			}

			if (CanOptimizeCastAway(castExpression))
			{
				// The operand is detached before being put in the cast's place, since a node can
				// have only one parent.
				castExpression.ReplaceWith(castExpression.Expression.Detach());
				return null;
			}

			if (IsNumericCast(castExpression))
			{
				var name = ActionScriptTypeFor(castExpression.Type);
				// For example, a numeric cast of x becomes a call such as T(x), where T is the
				// mapped builtin name.
				castExpression.ReplaceWith(
					name.ToIdentifier().Invoke(
						castExpression.Expression.Detach()));
				return null;
			}

			return null;
		}

		private static bool IsAnonymousMethod(Expression expression)
		{
			return expression is AnonymousMethodExpression;
		}

		private static bool CanOptimizeCastAway(CastExpression castExpression)
		{
			return IsCastToObject(castExpression);
		}

		private static string ActionScriptTypeFor(AstType type)
		{
			var fullName = type.MandatoryTypeReference().FullName;
			return ActionScriptTypeFor(fullName);
		}

		private static bool IsCastToObject(CastExpression castExpression)
		{
			return IsObject(castExpression.Type);
		}

		private static string ActionScriptTypeFor(string fullName)
		{
			return ApplyTypeMappings.BuiltinActionScriptTypeNameFor(fullName);
		}

		private bool IsNumericCast(CastExpression castExpression)
		{
			// A cast whose target type or operand type cannot be determined is never treated as
			// numeric.
			var type = castExpression.Type.OptionalTypeReference();
			if (type == null)
			{
				return false;
			}

			var typeOfExpression = _typeInference.TypeOf(castExpression.Expression);
			if (typeOfExpression == null)
			{
				return false;
			}

			return type.IsPrimitiveNumber() && typeOfExpression.IsPrimitiveNumber();
		}


		private static bool IsObject(AstType type)
		{
			var typeReference = type.OptionalTypeReference();
			return typeReference != null && Corlib.IsSystemObject(typeReference);
		}
	}
}
