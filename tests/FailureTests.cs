/*
 * Runs the converter on sources that cannot be fully converted and checks the exit code, the error
 * messages with their source lines, and which outputs are still written. Bad and Pinned each hold
 * one refused statement among types that do convert, so a failure can be seen to stay within its
 * own type.
 */
using System.IO;
using Xunit;

namespace cil2as.Tests
{
    public class FailureTests
    {
        const string Source = @"namespace App
{
    public class Good1 { public int One() { return 1; } }
    public class Bad
    {
        public int Grid() {
            System.Console.WriteLine(""grid"");
            var grid = new int[,] {{1, 2}, {3, 4}};
            return grid[1, 1];
        }
    }
    public class Good2 { public int Two() { return 2; } }
    public unsafe class Pinned { public int[] A = new int[4]; public int F(uint v) { fixed (int* p = &A[v >> 1]) { return *p; } } }
}";

        [Fact]
        public void AFailedTypeIsReportedWithItsLineAndLeftOutOfTheClassIndex()
        {
            var conversion = new Conversion(Source).Run("--classindex", "--libid=Lib");
            // Exit code 2 reports failed types while the remaining types are still written.
            Assert.Equal(2, conversion.ExitCode);
            Assert.Contains("ERROR: Failed to convert type 'App.Bad'", conversion.Errors);
            Assert.Contains("Sample.cs(8)", conversion.Errors);
            // The refused statement holds ActionScript nodes (v >>> 1), which its C# text names.
            Assert.Contains("ERROR: Failed to convert type 'App.Pinned': Not supported: fixed (", conversion.Errors);
            Assert.Contains("Sample.cs(13)", conversion.Errors);
            Assert.True(conversion.Exists("App/Good1.as"));
            var index = conversion.Read("LibClassIndex.as");
            Assert.Contains("App.Good2", index);
            Assert.DoesNotContain("App.Bad", index);
            Assert.DoesNotContain("App.Pinned", index);
        }

        [Fact]
        public void WithoutSymbolsTheErrorHasNoLocation()
        {
            var conversion = new Conversion(Source);
            // mcs -debug wrote the symbols to Sample.dll.mdb; without that file no line can be
            // looked up.
            File.Delete(conversion.Assembly + ".mdb");
            conversion.Run();
            Assert.Equal(2, conversion.ExitCode);
            Assert.Contains("ERROR: Failed to convert type 'App.Bad'", conversion.Errors);
            Assert.DoesNotContain("Sample.cs(", conversion.Errors);
        }

        [Fact]
        public void ASecondTypeWithTheSameFullNameFails()
        {
            var first = new Conversion("namespace N { public class Twin { } }", "First");
            var second = new Conversion("namespace N { public class Twin { } }", "Second");
            // The second library is passed as an extra input, so both inputs define N.Twin.
            first.Run(second.Assembly);
            // A duplicate name gives exit code 1, yet the first definition is still written.
            Assert.Equal(1, first.ExitCode);
            Assert.Contains("Type 'N.Twin' is defined in multiple scripts. Please rename one of them.", first.Errors);
            Assert.True(first.Exists("N/Twin.as"));
        }
    }
}
