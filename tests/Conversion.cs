/*
 * Compiles C# source into a library with mcs in a fresh temporary folder, then runs the
 * converter's Main on it in-process. The constructor does the compiling and throws if it fails.
 * Run must follow it and fills in ExitCode and Errors, and Read and Exists then look at files
 * under OutputDir.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Program.Main writes to the process-wide Console.Error, so conversions run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace cil2as.Tests
{
    /// <summary>
    /// Compiles a C# library with mcs and converts it through Program.Main, as a user would.
    /// </summary>
    public class Conversion
    {
        public const string BaseClassLibraries = "/usr/lib/mono/4.5";

        public readonly string Directory;
        public readonly string OutputDir;
        public readonly string Assembly;
        public int ExitCode;
        public string Errors;

        public Conversion(string source, string assemblyName = "Sample", bool debug = true)
        {
            // A new GUID per instance keeps each test's source, library and output apart.
            Directory = Path.Combine(Path.GetTempPath(), "cil2as-tests", Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(Directory);
            OutputDir = Path.Combine(Directory, "out");
            var sourceFile = Path.Combine(Directory, assemblyName + ".cs");
            File.WriteAllText(sourceFile, source);
            Assembly = Path.Combine(Directory, assemblyName + ".dll");
            // -unsafe lets sources with fixed statements compile. -debug also writes the .mdb
            // symbol file beside the library, from which error messages take their source lines.
            var mcs = Process.Start(new ProcessStartInfo("mcs", (debug ? "-debug " : "") + "-unsafe -target:library -out:" + Assembly + " " + sourceFile)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            var output = mcs.StandardOutput.ReadToEnd() + mcs.StandardError.ReadToEnd();
            mcs.WaitForExit();
            // A source that does not compile fails the test here, carrying mcs's messages.
            if (mcs.ExitCode != 0) throw new InvalidOperationException("mcs failed: " + output);
        }

        /// <summary>
        /// Runs the converter on the compiled library with the given options, keeping stderr.
        /// </summary>
        public Conversion Run(params string[] options)
        {
            // Extra options follow the fixed arguments, so a further assembly path can be passed
            // this way too.
            var args = new[] { Assembly, "--out=" + OutputDir, "--bcl=" + BaseClassLibraries }.Concat(options).ToArray();
            var stderr = new StringWriter();
            var old = Console.Error;
            Console.SetError(stderr);
            try
            {
                ExitCode = Program.Main(args);
            }
            finally
            {
                // Restored even when Main throws, so later output goes to the real stream again.
                Console.SetError(old);
            }
            Errors = stderr.ToString();
            return this;
        }

        public string Read(string relativePath)
        {
            return File.ReadAllText(Path.Combine(OutputDir, relativePath));
        }

        public bool Exists(string relativePath)
        {
            return File.Exists(Path.Combine(OutputDir, relativePath));
        }
    }
}
