/*
 * Builds the native call name for a method from its declaring type's name: property accessors get
 * Get/Set_Custom_Prop plus the Pascal-cased property name, constructors repeat the type name
 * (Foo_CUSTOM_Foo), and other methods get _CUSTOM_ plus their name.
 */
using System;
using Mono.Cecil;
using cil2as.Extensions;

namespace cil2as.Decompiler.Transforms.Marshalling
{
	internal static class ICallNamingConventions
	{
		public static string ICallNameFor(MethodDefinition method)
		{
			var typeName = method.DeclaringType.Name;
			if(method.IsGetter)
				return String.Format("{0}_Get_Custom_Prop{1}", typeName, method.PropertyName().ToPascalCase());
			if(method.IsSetter)
				return String.Format("{0}_Set_Custom_Prop{1}", typeName, method.PropertyName().ToPascalCase());
			if(method.IsConstructor)
				return String.Format("{0}_CUSTOM_{0}", typeName);
			return String.Format("{0}_CUSTOM_{1}", typeName, method.Name);
		}
	}
}
