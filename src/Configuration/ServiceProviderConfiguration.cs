/*
 * Builds the service provider for one conversion run from the options. It reads every input
 * assembly, composes the member filter, and picks either JavaScript or ActionScript writers,
 * default-value providers and transformation pipeline. It then seeds the provider with typed
 * setting objects. Components activated later receive these by constructor parameter type. The
 * pipeline provider is added last because its constructor needs the finished service provider.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Decompiler;
using cil2as.Decompiler.Services;
using cil2as.Decompiler.Transforms;
using cil2as.Extensions;
using ICSharpCode.Decompiler.Ast.Transforms;
using Mono.Cecil;

#endregion

namespace cil2as.Configuration
{
    internal static class ServiceProviderConfiguration
    {
        public static ServiceProvider From(ConversionOptions options)
        {
            // Modules are read first because both the attribute lookup and the definition
            // providers inspect them.
            var modules = ReadModules(options.Assemblies, options.BaseClassLibarariesDirectory);

            var definitionFilter = GetEffectiveFilter(options.FilterAttributeName, options.AutoFiltering, options.BlacklistFile, modules);

            // Naming specific types adds a further layer: any type not listed is refused before
            // the composed filter is asked.
            if (options.SpecificTypes != null) definitionFilter = new WhitelistFilter(definitionFilter, options.SpecificTypes);

            // Without an explicit id, the simple name of the first listed assembly is used, so an
            // empty assembly list makes First throw here.
            var libId = options.LibId ?? modules.First().SimpleAssemblyName();

            // Cherry-picked members, when any are given, take the place of plain filtered
            // enumeration, but they still receive the same filter.
            var filteredDefinitionProvider = options.CherryPickedMembers.Count > 0
                                                 ? new CherryPickedMemberDefinitionProvider(modules, definitionFilter, options.CherryPickedMembers)
                                                 : new FilteredDefinitionProvider(definitionFilter, modules);

            var typeDeclarationWriter = options.Javascript
                                            ? ((ITypeDeclarationWriter) new JavaScriptTypeDeclarationWriter())
                                            : new ActionScriptTypeDeclarationWriter();

            var defaultValueProvider = options.Javascript ? ((IDefaultValueProvider) new JavaScriptDefaultValueProvider()) : new ActionScriptDefaultValueProvider();

            // These instances answer any later request for their own type or a base type. A
            // transform taking OutputDir or LibId therefore gets these values rather than a
            // freshly constructed one. GlobalPackage holds an empty string when the global package
            // is not requested.
            var serviceProvider = new ServiceProvider(new OutputDir(options.OutputDir),
                                                      new LibId(libId),
                                                      filteredDefinitionProvider,
                                                      new GenerateClassIndex(options.GenerateClassIndex),
                                                      new GlobalPackage(options.WithGlobalPackage ? "global" : string.Empty),
                                                      new DisabledTransforms(options.DisabledTransforms),
                                                      typeDeclarationWriter,
                                                      defaultValueProvider
                );

            var transformationPipelineProvider = options.Javascript
                                                     ? ((ITransformationPipelineProvider) new JavaScriptTransformationPipelineProvider(serviceProvider))
                                                     : new ActionScriptTransformationPipelineProvider(serviceProvider);

            serviceProvider.AddService(transformationPipelineProvider);

            return serviceProvider;
        }

        private static ModuleDefinition[] ReadModules(IEnumerable<string> assemblyFiles, string baseClassLibarariesDirectory)
        {
            var assemblyResolver = new MultiAssemblyResolver(assemblyFiles);
            // The base class library directory is searched in addition to the directories of the
            // input files.
            if (baseClassLibarariesDirectory != null) assemblyResolver.AddSearchDirectory(baseClassLibarariesDirectory);

            var modules =
                assemblyFiles.Select(
                                     assemblyFile =>
                                     ModuleDefinition.ReadModule(assemblyFile, new ReaderParameters {AssemblyResolver = assemblyResolver, ReadingMode = ReadingMode.Immediate}))
                             .ToArray();

            // Registration happens only after every module is read, so each input's references to
            // other inputs resolve to the instances just loaded.
            assemblyResolver.RegisterModules(modules);
            return modules;
        }

        private static IMemberDefinitionFilter GetEffectiveFilter(string attributeName, bool auto, string blacklistFile, IEnumerable<ModuleDefinition> module)
        {
            var whitelistFilter = attributeName != null ? new AttributeFilter(GetAttributeTypeFrom(module, attributeName)) : null;
            // With auto filtering off, the attribute filter alone decides, or
            // AnyMemberDefinitionFilter when no attribute was named; the blacklist file is then
            // ignored.
            if (!auto) return whitelistFilter ?? AnyMemberDefinitionFilter.Default;

            var blacklistFilter = blacklistFile != null ? BlacklistMemberDefinitionFilter.FromFile(blacklistFile) : null;
            // With auto filtering on, a missing attribute filter is replaced by
            // NoMemberDefinitionFilter and a missing blacklist by AnyMemberDefinitionFilter, and
            // AutoMemberDefinitionFilter combines the two.
            return new AutoMemberDefinitionFilter(whitelistFilter ?? NoMemberDefinitionFilter.Default, blacklistFilter ?? AnyMemberDefinitionFilter.Default);
        }

        private static TypeDefinition GetAttributeTypeFrom(IEnumerable<ModuleDefinition> modules, string attributeName)
        {
            // The name is looked up in every module. SingleOrDefault throws if more than one
            // module defines it. If none does, the ArgumentException lists the simple names of all
            // searched assemblies.
            var definition = modules.Select(module => module.GetType(attributeName)).Where(attributeType => attributeType != null).SingleOrDefault();
            if (definition != null) return definition;
            throw new ArgumentException(string.Format("Attribute '{0}' not found in '{1}'!", attributeName, modules.CommaSeparatedListOf(m => m.SimpleAssemblyName())));
        }
    }
}
