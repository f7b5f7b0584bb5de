using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
	/// <summary>
	/// UnityEngine types by full name; the derivation checks walk the base types and are false when
	/// a type cannot be resolved.
	/// </summary>
	public static class UnityEngineTypePredicates
	{
		public static bool IsUnityEngineObject(this TypeReference type) { return type.IsAssignableTo("UnityEngine.Object"); }
		public static bool IsUnityEngineObject(TypeDeclaration type) { return IsUnityEngineObject(type.Definition()); }

		public static bool IsUnityEngineObject(this AstType type)
		{
			var typeReference = type.OptionalTypeReference();
			return typeReference != null && IsUnityEngineObject(typeReference);
		}

		public static bool IsTrackedReference(TypeDeclaration type) { return type.Definition().IsAssignableTo("UnityEngine.TrackedReference"); }
		public static bool IsMonoBehaviour(TypeReference type) { return type.IsAssignableTo("UnityEngine.MonoBehaviour"); }
		public static bool IsScriptableObject(TypeReference type) { return type.IsAssignableTo("UnityEngine.ScriptableObject"); }

		/// <summary>
		/// UnityEngine's own structs (Vector3, Color...) carry no [Serializable], yet Unity serializes
		/// them.
		/// </summary>
		public static bool ShouldHaveHadSerializableAttribute(this TypeReference type) { return type.IsUnityEngineValueType(); }

		public static bool IsAnimationCurve(this TypeReference type) { return type.FullName == "UnityEngine.AnimationCurve"; }
		public static bool IsSerializeFieldAttribute(TypeReference attributeType) { return attributeType.FullName == "UnityEngine.SerializeField"; }
		public static bool IsUnityEngineValueType(this TypeReference type) { return type.Namespace == "UnityEngine" && type.IsStruct(); }
	}
}
