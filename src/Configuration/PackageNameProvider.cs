using Mono.Cecil;

namespace cil2as.Configuration
{
	/// <summary>
	/// The ActionScript package of a type is its namespace (a nested type's is its outermost
	/// type's); a type of the global namespace goes to the GlobalPackage setting, which is empty
	/// unless global packaging was asked for.
	/// </summary>
	public class PackageNameProvider
	{
		private readonly GlobalPackage _globalPackage;

		public PackageNameProvider(GlobalPackage globalPackage)
		{
			_globalPackage = globalPackage;
		}

		public string PackageFor(TypeReference type)
		{
			while (type.DeclaringType != null) type = type.DeclaringType;
			return string.IsNullOrEmpty(type.Namespace) ? _globalPackage.Value : type.Namespace;
		}
	}
}
