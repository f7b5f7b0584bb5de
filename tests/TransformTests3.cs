/*
 * Converts one library with two namespaces once, into the static Converted field, and reads
 * generated files from it by namespace/type path in every test. Each test asserts only on
 * fragments of that shared output, so no test depends on another running first. The Shapes and
 * Circle properties re-read their file on each access. The last test works differently: it parses
 * C# with NRefactory, runs EraseDuplicatedVariables and then EraseGotos on the tree in place, and
 * prints the method body with ActionScriptOutputVisitor.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using cil2as.Decompiler;
using cil2as.Decompiler.Transforms;
using ICSharpCode.NRefactory.CSharp;
using Xunit;

namespace cil2as.Tests
{
    /// <summary>
    /// Gotos, ??, typeof, type mappings, integer and bitwise math, attributes, static constructors,
    /// identifiers, enclosing type references, imports, collection adapters and stack traces, read
    /// in the output of one library converted as a user would.
    /// </summary>
    public class TransformTests3
    {
        /// <summary>
        /// Alpha.Shapes uses Beta.Circle and Beta.Circle uses Alpha.Shapes, while Alpha.Circle
        /// shares Beta.Circle's simple name, so imports and qualified names can both be checked.
        /// </summary>
        private const string Source = @"
using System;
using System.Collections.Generic;
namespace Alpha {
    [Obsolete(""old"")]
    public class Shapes {
        static int counter;
        public int I; public uint U; public double D; public bool B; public string S;
        public int Count { get; set; }
        static Shapes() { counter = 3; }
        public static int Find(int[][] grid, int target) {
            int found = -1;
            for (int i = 0; i < grid.Length; i++)
                for (int j = 0; j < grid[i].Length; j++)
                    if (grid[i][j] == target) { found = i; goto done; }
            done:
            return found + counter;
        }
        public string NameOr(string fallback) { return S ?? fallback; }
        public string Other(Shapes o) { return o.Make().S ?? ""none""; }
        Shapes Make() { return this; }
        public Type Kind() { return typeof(Shapes); }
        public Type IntKind() { return typeof(int); }
        public int Math(int a, int b, uint c, double d) { int q = a / b; int m = a * b; uint u = c / 3u; return q + m + (int)u + (int)d; }
        public int Narrow(int a) { return (byte)a + (short)a; }
        public long Wide(long a, long b) { return (a & b) + ~a; }
        public long Whole(double d) { return (long)d; }
        public uint Bits(uint x, int s) { uint a = x >> 3; uint b = x & 0xFF000000u; uint c = ~x; int f = s >> 2; return a ^ b ^ c ^ (x << s) ^ (uint)f ^ (x >> s); }
        public Func<int, int> Adder(int n) { int k = n * 2; return x => x + k + Count; }
        public Beta.Circle Circle() { return new Beta.Circle(this); }
        public int Total(int[] values) { return Sum(values) + Pick(1, 2); }
        static int Pick(params int[] xs) { return xs[0]; }
        public bool Blank(string s) { return string.IsNullOrEmpty(s) || int.Parse(s) == 0; }
        public string Text(object o) { return (string)o; }
        static int Sum(IEnumerable<int> items) { return 0; }
        public void Fail() { throw new InvalidOperationException(""no""); }
        public void Retry() { try { Fail(); } catch { throw; } }
    }
    public abstract class Base { public abstract int Get(); }
    public class Circle { public int Z() { return Beta.Circle.Zero; } }
}
namespace Beta {
    public class Circle {
        public Alpha.Shapes Owner;
        public static int Zero;
        public static List<string> Names = new List<string>();
        static Circle() { Zero = Environment.TickCount > 0 ? 0 : 1; }
        public Circle(Alpha.Shapes owner) { Owner = owner; }
    }
    public class User { public int Read() { return Circle.Zero + 1; } public int Count() { return Registry.Names.Count + Registry.Size; } }
    public class Registry { public static List<string> Names = new List<string>(); public static int Size = 5; }
    public class Pool<T> { public static int Size = 4, Next = Size + 1; public class Slot { public static int Id = 1, Next = Id + 1; } }
}";

        /// <summary>
        /// Being static readonly, the conversion runs once on first use of the class, and every
        /// test reads the same output.
        /// </summary>
        private static readonly Conversion Converted = new Conversion(Source).Run();
        private static string Shapes { get { return Converted.Read("Alpha/Shapes.as"); } }
        private static string Circle { get { return Converted.Read("Beta/Circle.as"); } }

        [Fact]
        public void TheLibraryConvertsWithoutFailedTypes()
        {
            // An empty Errors shows that no type failed, which a zero exit code alone would not
            // prove.
            Assert.Equal("", Converted.Errors);
            Assert.Equal(0, Converted.ExitCode);
        }

        [Fact]
        public void GotosBecomeLabelledBreaksAndAttributesGo()
        {
            Assert.DoesNotContain("goto", Shapes);
            // Takes the first label that opens a block; the break that replaces goto done must
            // target it.
            var label = Regex.Match(Shapes, @"(\w+):\s*\{").Groups[1].Value;
            Assert.Contains("break " + label + ";", Shapes);
            // The Obsolete attribute is dropped from the output.
            Assert.DoesNotContain("Obsolete", Shapes);
        }

        [Fact]
        public void NullCoalescingEvaluatesItsLeftOperandOnce()
        {
            // A plain field read has no side effect, so it is simply read twice.
            Assert.Matches(@"return this\.\S+ != null \? this\.\S+ : fallback;", Shapes);
            // The Make() call is evaluated once into a temporary, and the backreference \1
            // requires that same temporary to be reused.
            Assert.Matches(@"var (\$\d+): String;\s+return \(\1 = o\.\w*Make\(\)\.\S+\) != null \? \1 : ""none"";", Shapes);
        }

        [Fact]
        public void TypeOfReadsTheTypeGetterUnqualifiedInsideItsClass()
        {
            // Inside Shapes, typeof(Shapes) reads $Type unqualified, while typeof(int) goes
            // through Int32.
            Assert.Contains("return $Type;", Shapes);
            Assert.Contains("return Int32.$Type;", Shapes);
            // The Type is created on first read and cached in _$Type.
            Assert.Contains("return _$Type != null ? _$Type : (_$Type = new Type(", Circle);
            // A class nested in the generic Pool<T> is named Pool$1_Slot$1.
            var pool = Converted.Read("Beta/Pool$1.as") + Converted.Read("Beta/Pool$1_Slot$1.as");
            // Next's initializer refers to Size in both Pool and Slot; the patterns allow
            // decorated names.
            Assert.Matches(@"Next\S*: int = [\w$]*Size[\w$]* \+ 1;", pool);
            Assert.Matches(@"Next\S*: int = [\w$]*Id[\w$]* \+ 1;", pool);
        }

        [Fact]
        public void CliTypesBecomeActionScriptBuiltins()
        {
            // The double field shows as "Number = 0" because it gets an explicit zero.
            foreach (var type in new[] { "int", "uint", "Number = 0", "Boolean", "String" })
                Assert.Matches(@"public var \S+: " + type + ";", Shapes);
            Assert.Matches(@"Math\w*\(a: int, b: int, c: uint, d: Number\): int", Shapes);
            Assert.Contains("int(d)", Shapes);
            // A cast to string becomes as String.
            Assert.Contains("return o as String;", Shapes);
            // string and int static methods stay calls on the System.String and Int32 classes.
            Assert.Matches(@"return System\.String\.\w*IsNullOrEmpty\w*\(s\) \|\| Int32\.\w*Parse\w*\(s\) == 0;", Shapes);
        }

        [Fact]
        public void IntegerDivisionTruncatesAndResultsWrap()
        {
            // ActionScript / yields a Number, so int() truncates it.
            Assert.Contains("int(a / b)", Shapes);
            // b is split into high and low 16 bits so that each product stays exact in a Number
            // before int() wraps it. For a = b = 65536: 65536 * 1 << 16 wraps to 0, and the low
            // product is 0, so the result is 0, like C#'s overflow of 2^32.
            Assert.Contains("int((a * (b >> 16) << 16) + a * (b & 65535))", Shapes);
            Assert.Contains("uint(c / 3)", Shapes);
            // (byte)a masks with 255. (short)a sign-extends with <<16 >>16, so a = 40000 gives
            // -25536.
            Assert.Matches(@"return uint\(\(?a & 255\)?\) \+ int\(\(?a << 16 >> 16\)?\);", Shapes);
            // A cast to long drops the fraction toward zero, as (int)d does.
            Assert.Contains("return Number((d - d % 1));", Shapes);
        }

        [Fact]
        public void UnsignedBitwiseResultsStayUnsigned()
        {
            // A shift of a uint uses >>>, so zeros fill the top bits.
            Assert.Matches(@"x >>> \(?3\)?", Shapes);
            // 0xFF000000u is written in decimal, and uint() keeps the result of & unsigned.
            Assert.Contains("uint(x & 4278190080)", Shapes);
            Assert.Contains("uint(~x)", Shapes);
            // A signed int shift stays >>.
            Assert.Matches(@"var \S+: int = s >> 2;", Shapes);
            // ">>" inside another unsigned operator is still ">>>": its signed form copies the top bit.
            Assert.Matches(@"return uint\(\w+ \^ \w+ \^ \w+ \^ \(?x << s\)? \^ uint\(\w+\) \^ \(+x >>> s\)+\);", Shapes);
            // A long & is done on the high words, taken with floor of a / 2^32, and on the low 32
            // bits separately. ~a becomes -a - 1, so a = -1 gives 0.
            Assert.Contains("return ((Math.floor(a / 4294967296) & Math.floor(b / 4294967296)) * 4294967296 + uint(a & b)) + (-a - 1);", Shapes);
        }

        [Fact]
        public void StaticConstructorRunsOnceBeforeFirstUse()
        {
            // The flag makes every call after the first return at once.
            Assert.Matches(@"static function \$cctor\(\): void \{\s+if \(\$cctorCalled\) \{\s+return;\s+\}\s+\$cctorCalled = true;", Circle);
            // The instance constructor calls $cctor before anything else.
            Assert.Matches(@"Shapes\): Circle \{\s+\$cctor\(\);", Circle);
            Assert.Matches(@"function \w*Find\w*\([^)]*\): int \{\s+\$cctor\(\);", Shapes);
            // Reading another class's static field first runs that class's $cctor.
            Assert.Matches(@"Circle\.\$cctor\(\);\s+return Circle\.\S+ \+ 1;", Converted.Read("Beta/User.as"));
            // From Alpha the name is qualified as Beta.Circle, because Alpha declares a Circle of
            // its own.
            Assert.Matches(@"Beta\.Circle\.\$cctor\(\);\s+return Beta\.Circle\.\S+;", Converted.Read("Alpha/Circle.as"));
        }

        /// <summary>
        /// Field initializers alone (beforefieldinit) stay on their fields, where reference-type
        /// ones are deferred; beside an explicit static constructor they run in $cctor, in order.
        /// </summary>
        [Fact]
        public void OnlyExplicitStaticConstructorsKeepTheirTiming()
        {
            var registry = Converted.Read("Beta/Registry.as");
            // Registry has no explicit static constructor, so neither Registry nor User.Count
            // calls $cctor.
            Assert.DoesNotContain("$cctor", registry + Regex.Match(Converted.Read("Beta/User.as"), @"function \w*Count[^}]*").Value);
            Assert.Matches(@"static var \S*Size\S*: int = 5;", registry);
            // A reference-type initializer is deferred into a getter that creates the list on
            // first read.
            Assert.Matches(@"static function get (\S*Names\S*)\(\): List\$1 \{\s+return _\1 != null \? _\1 : \(_\1 = new List\$1\(\)", registry);
            // Beside an explicit static constructor, the Names initializer runs inside $cctor
            // before the body's assignment to Zero, as in the source order.
            Assert.Matches(@"\$cctorCalled = true;\s+\S*Names\S* = new List\$1\(\)\S*;\s+\S*Zero\S* = ", Circle);
            Assert.DoesNotMatch("get \\S*Names", Circle);
        }

        [Fact]
        public void CompilerGeneratedNamesBecomeIdentifiers()
        {
            // Joins every generated .as file so the identifier check covers the whole output.
            var output = string.Join("\n", Directory.GetFiles(Converted.OutputDir, "*.as", SearchOption.AllDirectories).Select(File.ReadAllText));
            // Rejects < or > next to a name character, and backticks. "Vector.<" is removed first
            // because it is ActionScript's own vector syntax.
            Assert.DoesNotMatch(@"[\w$]<|>[\w$]|`", output.Replace("Vector.<", ""));
            // The auto-property's backing field keeps its name, in identifier form.
            Assert.Contains("k__BackingField", Shapes);
        }

        [Fact]
        public void EachFileImportsTheTypesOfOtherPackagesItUses()
        {
            // Shapes imports Beta.Circle; Int32 is imported for typeof(int) and int.Parse.
            Assert.Contains("import Beta.Circle;", Shapes);
            Assert.Contains("import System.Int32;", Shapes);
            Assert.Contains("import Alpha.Shapes;", Circle);
            // User uses only types from its own package, so it imports nothing from Alpha.
            Assert.DoesNotContain("import Alpha", Converted.Read("Beta/User.as"));
            Assert.DoesNotContain("using", Shapes + Circle);
        }

        [Fact]
        public void ArraysPassedAsEnumerablesAreAdaptedAndErrorsKeepTheirStack()
        {
            // An int[] passed as IEnumerable<int> is wrapped in VectorAdapter. params arguments
            // are built into an array by CLIArrayFactory with the element type.
            Assert.Matches(@"Sum\w*\(new VectorAdapter\(values\)\) \+ \w*Pick\w*\(CLIArrayFactory\.NewArrayWithElements\(Int32\.\$Type, 1, 2\)\)", Shapes);
            Assert.Contains("import System.Collections.VectorAdapter;", Shapes);
            // A thrown exception is given its stack trace.
            Assert.Contains(".WithStackTrace();", Shapes);
            // A bare rethrow throws the caught variable.
            Assert.Matches(@"catch \((\S+)\) \{\s+throw \1;", Shapes);
            // An abstract method's body throws.
            Assert.Contains("throw new Error(\"Abstract methods should never be called\");", Converted.Read("Alpha/Base.as"));
        }

        /// <summary>
        /// The decompiler names every local of a function apart and jumps only forward, so these
        /// rules are tried on parsed trees.
        /// </summary>
        [Fact]
        public void RepeatedDeclarationsBecomeAssignmentsAndBackwardGotosLoopsOrFail()
        {
            // The second loop declares i and v again, so the check expects assignments to them. z
            // has no initializer and stays a declaration. The third loop jumps backward to again.
            var tree = new CSharpParser().Parse(@"class C { int M(int n) {
                for (int i = 0; i < n; i++) { int v = i; }
                for (int i = n; i > 0; i--) { int w = i, v = w; int z; }
                for (;;) { again: n++; if (n > 100) break; if (n < 10) goto again; return n; }
                return 0; } }");
            new EraseDuplicatedVariables().Run(tree);
            new EraseGotos().Run(tree);
            var writer = new StringWriter();
            // Prints only the method body.
            tree.Descendants.OfType<MethodDeclaration>().Single().Body.AcceptVisitor(new ActionScriptOutputVisitor(writer), null);
            // Collapses whitespace, so only tokens and their order are compared.
            var text = Regex.Replace(writer.ToString(), @"\s+", " ");
            Assert.Contains("for (i = n; i > 0; i--) { var w: int = i; v = w; var z: int; }", text);
            // The backward goto becomes a while (true) labelled again: goto becomes continue
            // again, and a final break leaves after one pass. The loop's own break now targets the
            // outer loop, labelled $0.
            Assert.Contains("$0: for (; ; ) { again: while (true) { n++; if (n > 100) { break $0; } if (n < 10) { continue again; } break; } return n; }", text);

            // L is reached both by a forward jump from outside and by a backward jump, so no loop
            // can replace it, and EraseGotos must throw.
            var tangled = new CSharpParser().Parse("class C { void M(int n) { if (n > 0) goto L; n++; L: n--; if (n > 5) goto L; } }");
            Assert.Throws<InvalidNodeException>(() => new EraseGotos().Run(tangled));
        }
    }
}
