/*
 * Turns command-line arguments into one ConversionOptions object. Mono.Options runs each option's
 * callback, which stores its value in the object under construction, and every argument it does
 * not consume is taken as an input assembly path. Repeatable options append to lists, and flags
 * become true when they are present.
 */
using System;
using System.Collections.Generic;
using Mono.Options;

namespace cil2as.Configuration
{
	/// <summary>
	/// The command line: the input assemblies as plain arguments, and one option for each setting.
	/// </summary>
	public class ConversionOptions
	{
		public readonly List<string> Assemblies = new List<string>();
		public string BaseClassLibarariesDirectory;
		public string FilterAttributeName;
		public bool AutoFiltering;
		public string BlacklistFile;
		/// <summary>
		/// Stays null until the first type= option creates the list, so null and an empty list
		/// never mean the same thing here.
		/// </summary>
		public List<string> SpecificTypes;
		public string LibId;
		public readonly List<string> CherryPickedMembers = new List<string>();
		public bool Javascript;
		public string OutputDir = ".";
		public bool GenerateClassIndex;
		public bool WithGlobalPackage;
		/// <summary>
		/// Null, not empty, when no disable= option is given; otherwise it holds the values in
		/// command-line order.
		/// </summary>
		public string[] DisabledTransforms;

		/// <summary>
		/// Throws on an unknown option or when no input assembly is given.
		/// </summary>
		public static ConversionOptions Parse(string[] args)
		{
			var options = new ConversionOptions();
			var disabledTransforms = new List<string>();
			// Flag callbacks test v != null because Mono.Options passes null for the negated form,
			// such as -js-, and a non-null value when the flag is set.
			var optionSet = new OptionSet
			{
				{"o|out=", "output directory", v => options.OutputDir = v},
				{"libid=", "name of the library (class index prefix)", v => options.LibId = v},
				{"classindex", "write <libid>ClassIndex.as", v => options.GenerateClassIndex = v != null},
				{"js", "write JavaScript instead of ActionScript", v => options.Javascript = v != null},
				{"globalpackage", "put types of the global namespace into the package 'global'", v => options.WithGlobalPackage = v != null},
				{"filter=", "full name of the attribute that marks what to convert", v => options.FilterAttributeName = v},
				{"auto", "decide automatically what to convert", v => options.AutoFiltering = v != null},
				{"blacklist=", "file naming the members to leave out", v => options.BlacklistFile = v},
				{"type=", "convert only this type (repeatable)", v => (options.SpecificTypes ?? (options.SpecificTypes = new List<string>())).Add(v)},
				{"member=", "convert only this member (repeatable)", v => options.CherryPickedMembers.Add(v)},
				{"disable=", "leave out this transform (repeatable)", disabledTransforms.Add},
				{"bcl=", "base class library directory", v => options.BaseClassLibarariesDirectory = v},
			};
			foreach (var argument in optionSet.Parse(args))
			{
				// Mono.Options returns unrecognized options among the plain arguments, so anything
				// still starting with a dash is refused here rather than read as a file name.
				if (argument.StartsWith("-")) throw new ArgumentException(string.Format("Unknown option '{0}'.", argument));
				options.Assemblies.Add(argument);
			}
			if (options.Assemblies.Count == 0) throw new ArgumentException("No input assembly given.");
			if (disabledTransforms.Count > 0) options.DisabledTransforms = disabledTransforms.ToArray();
			return options;
		}
	}
}
