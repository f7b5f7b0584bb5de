using System;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	public static class UnityEngineTypePredicates
	{
		public static bool IsUnityEngineObject(this TypeReference type) { throw new NotImplementedException(); }
		public static bool IsUnityEngineObject(TypeDeclaration type) { throw new NotImplementedException(); }
		public static bool IsUnityEngineObject(this AstType type) { throw new NotImplementedException(); }
		public static bool IsTrackedReference(TypeDeclaration type) { throw new NotImplementedException(); }
		public static bool IsMonoBehaviour(TypeReference type) { throw new NotImplementedException(); }
		public static bool IsScriptableObject(TypeReference type) { throw new NotImplementedException(); }
		public static bool ShouldHaveHadSerializableAttribute(this TypeReference type) { throw new NotImplementedException(); }
		public static bool IsAnimationCurve(this TypeReference type) { throw new NotImplementedException(); }
		public static bool IsSerializeFieldAttribute(TypeReference attributeType) { throw new NotImplementedException(); }
		public static bool IsUnityEngineValueType(this TypeReference type) { throw new NotImplementedException(); }
	}
}
