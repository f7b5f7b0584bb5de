/*
 * Runs whole conversions: types from two namespaces go to their own package folders, a relative
 * --out path is made below the current directory, and an unknown option ends with exit code one
 * and a message naming it.
 */
using Xunit;

namespace cil2as.Tests
{
    public class StartTests
    {
        [Fact]
        public void ConvertsEachTypeIntoItsPackageFolder()
        {
            var conversion = new Conversion(@"
namespace Shapes { public class Circle { public double Radius; public double Area() { return Radius * Radius * 3.0; } } }
namespace Util { public class Counter { int n; public int Next() { return ++n; } } }").Run();
            Assert.Equal(0, conversion.ExitCode);
            Assert.Contains("package Shapes", conversion.Read("Shapes/Circle.as"));
            Assert.Contains("class Circle", conversion.Read("Shapes/Circle.as"));
            Assert.True(conversion.Exists("Util/Counter.as"));
            // A relative output folder is made below the current one.
            System.IO.Directory.SetCurrentDirectory(conversion.Directory);
            Assert.Equal(0, conversion.Run("--out=relative").ExitCode);
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(conversion.Directory, "relative/Util/Counter.as")));
        }

        [Fact]
        public void AMistypedOptionEndsWithExitCodeOne()
        {
            var conversion = new Conversion("public class A {}").Run("--no-such-option");
            Assert.Equal(1, conversion.ExitCode);
            // Only the exit code and message are checked; no output file is read.
            Assert.Contains("Unknown option '--no-such-option'", conversion.Errors);
        }
    }
}
