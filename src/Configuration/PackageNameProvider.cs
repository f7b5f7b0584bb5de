using System;
using Mono.Cecil;

namespace cil2as.Configuration
{
	public class PackageNameProvider
	{
		public PackageNameProvider(GlobalPackage globalPackage)
		{
		}

		public string PackageFor(TypeReference type)
		{
			throw new NotImplementedException();
		}
	}
}
