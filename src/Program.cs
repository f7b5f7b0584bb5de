/*
 * Parses the command-line options, builds the service provider from them, and runs the assembly
 * converter, returning its failed-type count as the process exit code.
 */
using System.CodeDom.Compiler;
using cil2as.Configuration;
using Mono.Cecil;
using System;
using ICSharpCode.Decompiler;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as
{
    public static class Program
    {
        public static int Main(params string[] args)
        {
            try
            {
                var serviceProvider = ServiceProviderConfiguration.From(ConversionOptions.Parse(args));
                return serviceProvider.GetService<AssemblyConverter>().Run();
            }
            catch (Exception x)
            {
                // Any exception escaping setup or conversion is printed to standard error and
                // gives exit code 1.
                Console.Error.WriteLine(x);
                return 1;
            }
        }
    }
}
