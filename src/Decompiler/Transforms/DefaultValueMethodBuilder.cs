using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// Adds to a type the static $DefaultValue method that DefaultValueBuilder calls: it returns an
	/// instance standing for the type's default (uninitialized) value.
	/// </summary>
	public class DefaultValueMethodBuilder
	{
		private readonly TypeDeclaration _type;

		public DefaultValueMethodBuilder(TypeDeclaration type)
		{
			_type = type;
		}

		/// <summary>
		/// The instance is made with the parameterless constructor.
		/// </summary>
		public void IntroduceDefaultValueMethod()
		{
			_type.Members.Add(DefaultValueMethodFor(_type, new ObjectCreateExpression(_type.Reference())));
		}

		public static MethodDeclaration DefaultValueMethodFor(TypeDeclaration type, Expression defaultValue)
		{
			return new MethodDeclaration
			{
				Name = DefaultValueBuilder.DefaultValueMethodName,
				Modifiers = Modifiers.Public | Modifiers.Static,
				ReturnType = type.Reference(),
				Body = new BlockStatement {defaultValue.Return()}
			};
		}
	}
}
