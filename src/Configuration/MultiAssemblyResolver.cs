/*
 * Resolves assembly references by searching the directories of the input assembly files.
 */
#region

using System.Collections.Generic;
using System.IO;
using Mono.Cecil;
using IAssemblyResolver = Mono.Cecil.IAssemblyResolver;

#endregion

namespace cil2as.Configuration
{
    internal class MultiAssemblyResolver : DefaultAssemblyResolver
    {
        public MultiAssemblyResolver(IEnumerable<string> assemblyFiles)
        {
            foreach (var assemblyFile in assemblyFiles)
                AddSearchDirectory(Path.GetDirectoryName(assemblyFile));
        }

        /// <summary>
        /// Registering the already-read input assemblies lets references among them resolve to
        /// these loaded instances rather than being read again.
        /// </summary>
        public void RegisterModules(IEnumerable<ModuleDefinition> modules)
        {
            foreach (var module in modules)
                RegisterAssembly(module.Assembly);
        }
    }
}
