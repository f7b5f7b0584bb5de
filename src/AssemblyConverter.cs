/*
 * Converts every type from the member definition provider through the EcmaScript generator, one at
 * a time, and collects each type that fails instead of stopping at it. Failures are logged with as
 * much detail as their exception type carries. After all types are tried, and only if class-index
 * generation is enabled, it writes one ActionScript class that names every type that neither
 * failed nor is a delegate. Run drives both steps in that order and returns the number of failed
 * types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler;
using cil2as.Decompiler.Core;
using cil2as.Configuration;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

namespace cil2as
{
    internal class AssemblyConverter
    {
        private readonly PackageNameProvider _packageNameProvider;
        private readonly Logger _logger;
        private readonly OutputDir _outputDir;
        private readonly IMemberDefinitionProvider _memberDefinitionProvider;
        private readonly LibId _libId;
        private readonly GenerateClassIndex _generateClassIndex;
        private readonly EcmaScriptGenerator _ecmaScriptGenerator;

        public AssemblyConverter(IMemberDefinitionProvider memberDefinitionProvider, EcmaScriptGenerator ecmaScriptGenerator, PackageNameProvider packageNameProvider,
            Logger logger,
            OutputDir outputDir, LibId libId, GenerateClassIndex generateClassIndex)
        {
            _packageNameProvider = packageNameProvider;
            _logger = logger;
            _outputDir = outputDir;
            _memberDefinitionProvider = memberDefinitionProvider;
            _libId = libId;
            _generateClassIndex = generateClassIndex;
            _ecmaScriptGenerator = ecmaScriptGenerator;
        }

        /// <summary>
        /// Program returns this count as the exit code, so zero means every type converted. Files
        /// written for types that converted earlier stay in place when a later type fails.
        /// </summary>
        public int Run()
        {
            var failedTypes = ConvertTypesToActionScript();
            GenerateClassIndexExcluding(failedTypes);
            return failedTypes.Count;
        }

        private List<TypeDefinition> ConvertTypesToActionScript()
        {
            var failedTypes = new List<TypeDefinition>();
            var typeConverter = _ecmaScriptGenerator;
            // Holds the full names already generated, so a second type with the same full name is
            // rejected before its code is generated and the first type's output is kept.
            var generatedTypesNames = new HashSet<string>();
            foreach (var type in _memberDefinitionProvider.Types)
            {
                try
                {
                    var typeFullName = type.FullName;
                    if (generatedTypesNames.Contains(typeFullName))
                        throw new ApplicationException(
                            string.Format(
                                "Type '{0}' is defined in multiple scripts. Please rename one of them.", typeFullName));
                    typeConverter.GenerateActionScriptCodeFor(type);
                    // Added only after generation succeeds, so a type that failed does not cause a
                    // later type with the same name to be rejected.
                    generatedTypesNames.Add(typeFullName);
                    // Skips the failedTypes.Add below; every catch block falls through to it.
                    continue;
                }
                catch (InvalidNodeException x)
                {
                    _logger.Error(x.SourceNode, "Failed to convert type '{0}': {1}.", type, x.Message);
                }
                catch (ConversionException x)
                {
                    _logger.Error(x.SourceNode, "Failed to convert type '{0}': {1}\n{2}", type, x.Message, x);
                }
                catch (ApplicationException x)
                {
                    // The duplicate-name error is thrown as a plain ApplicationException and lands
                    // here. It is logged by message alone, because that text already names the
                    // type.
                    _logger.Error(x.Message);
                }
                catch (Exception x)
                {
                    // Any other exception is logged in full through its string form, which
                    // includes the stack trace.
                    _logger.Error("Failed to convert type '{0}': {1}\n{2}", type, x.Message, x);
                }
                failedTypes.Add(type);
            }
            return failedTypes;
        }

        private void GenerateClassIndexExcluding(IEnumerable<TypeDefinition> failedTypes)
        {
            // When the index is disabled nothing is written, but Run still returns the failure
            // count.
            if (!_generateClassIndex.Value) return;
            // Example: a LibId value of "Foo" gives a class named FooClassIndex, written to
            // FooClassIndex.as at the top of the output directory.
            var className = _libId.Value + "ClassIndex";
            var generator = new ClassIndexGenerator(className);

            foreach (var type in AllTypesExcept(failedTypes))
            {
                var actionscriptFullName = ActionScriptNameFor(type);
                generator.Add(actionscriptFullName);
            }
            FileWriter.WriteFile(_outputDir.Combine(className + ".as"), generator.ToString());
        }

        private IEnumerable<TypeDefinition> AllTypesExcept(IEnumerable<TypeDefinition> failedTypes)
        {
            // Except uses default equality and also drops duplicates, so a type that appears twice
            // in the provider shows up once at most. Delegates become Function and write no file.
            return _memberDefinitionProvider.Types.Except(failedTypes).Where(type => !type.IsDelegate());
        }

        /// <summary>
        /// Builds the dotted ActionScript name. For package a.b and identifier C it returns a.b.C,
        /// and a null or empty package gives just C.
        /// </summary>
        private string ActionScriptNameFor(TypeReference type)
        {
            var package = _packageNameProvider.PackageFor(type);
            var identifier = Decompiler.Transforms.ActionScriptIdentifiers.ValidActionScriptClassNameFor(type);
            return string.IsNullOrEmpty(package)
                ? identifier
                : package + "." + identifier;
        }
    }
}
