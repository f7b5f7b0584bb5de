/*
 * Typed wrappers around option values, so the service provider can hand each component the right
 * value by its class even when several settings share an underlying type such as string.
 */
using System.IO;

namespace cil2as.Configuration
{
	public class OutputDir : Setting<string>
	{
		public OutputDir(string value) : base(value)
		{}
		
		/// <summary>
		/// Joins a file name onto the configured output directory using the platform path
		/// separator.
		/// </summary>
		public string Combine(string fileName)
		{
			return Path.Combine(Value, fileName);
		}
	}

	public class LibId : Setting<string>
	{
		public LibId(string value) : base(value)
		{}
	}

	public class GenerateClassIndex : Setting<bool>
	{
		public GenerateClassIndex(bool value) : base(value)
		{}
	}

	public class DisabledTransforms : Setting<string[]>
	{
        public DisabledTransforms(params string[] value) : base(value)
		{}
	}

	public class GlobalPackage : Setting<string>
	{
		public GlobalPackage(string value) : base(value)
		{}
	}

	public abstract class Setting<T>
	{
		/// <summary>
		/// The value is fixed at construction, so settings are read-only once seeded into the
		/// provider.
		/// </summary>
		public readonly T Value;
		protected Setting(T value)
		{
			Value = value;
		}
	}
}
