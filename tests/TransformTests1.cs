/*
 * Checks the transforms that shape members and expressions, mostly by converting one library once
 * into the static Converted and matching the written N/C.as and N/V.as files. Rules that library
 * cannot reach are checked by parsing C# directly and running a single transform on the tree,
 * annotated by hand where the transform needs Cecil types. Read asserts the shared conversion
 * succeeded before each file read, so a failed conversion shows its errors in every test rather
 * than as a missing file.
 */
using System.Linq;
using cil2as.Decompiler.Transforms;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using Xunit;

namespace cil2as.Tests
{
    /// <summary>
    /// The first part of the pipeline's transforms (annotations, lambdas, operators, properties,
    /// names, overrides), through conversions of mcs-built libraries; the rules that the decompiler
    /// stand-in's trees never exercise are run on parsed trees.
    /// </summary>
    public class TransformTests1
    {
        /// <summary>
        /// Class C collects the cases: auto and explicit properties, an indexer, an override and a
        /// hiding method, interface members, a lambda and an anonymous method, operators on struct
        /// V including an implicit one, string indexing, raw text through
        /// Flash.ActionScript.Expression, reserved parameter names, a compound assignment on an
        /// array element and a switch with goto default.
        /// </summary>
        const string Library = @"using System;
namespace Flash { public static class ActionScript { public static object Expression(string text, params object[] args) { return null; } } }
namespace N {
public struct V { public int X; public V(int x) { X = x; }
    public static V operator +(V a, V b) { return new V(a.X + b.X); }
    public static V operator ++(V a) { return new V(a.X + 1); }
    public static explicit operator V(int x) { return new V(x); }
    public static implicit operator V(long x) { return new V((int) x); }
    public override int GetHashCode() { return X; } }
public interface IShape { int Area(); string Name { get; } }
public class Base { public virtual int Size() { return 1; } public int Hidden() { return 1; } }
public class C : Base, IShape {
    int count;
    public int Auto { get; set; }
    public int Count { get { return count; } set { count = value; } }
    public string Name { get { return ""c""; } }
    public int this[int i] { get { return i * count; } set { count = value - i; } }
    public override int Size() { return 2; }
    public new int Hidden() { return 2; }
    public int Area() { return Count + this[1]; }
    public void Use(IShape s) { Count = s.Area(); this[2] = Auto; Auto++; this[3]++; }
    public static int Apply(Func<int, int> f, int v) { return f(v); }
    public int Twice(int v) { return Apply(x => x * 2, v); }
    public Action<string> Ignore() { return delegate { Hidden(); }; }
    public V Add(V a, V b, int c) { V d = (V)c; return ++d + a + b; }
    public V Grow(V a, long n) { return a + n; }
    public int First(string s) { return s[0]; }
    public string Letter(string s, char c) { return s[1] + c.ToString() + c; }
    public object Raw(string s) { return Flash.ActionScript.Expression(""{0}.length"", s); }
    public int Keyword(int @function, int @var) { return @function + @var; }
    public void Triple(int[] a, int i) { a[i++] *= 3; }
    public int Sw(int k, int[] a) { switch (k) { case 1: a[0] = 1; goto default; case 2: return 2; default: a[1] = 4; return 3; } }
} }";

        /// <summary>
        /// xUnit makes a new instance per test, but this static field is shared, so every test
        /// reads the same output.
        /// </summary>
        static readonly Conversion Converted = new Conversion(Library).Run();

        static string Read(string file)
        {
            // Errors is the assertion message, so a failure shows what the conversion reported.
            Assert.True(Converted.ExitCode == 0, Converted.Errors);
            return Converted.Read(file);
        }

        [Fact]
        public void LambdasBecomeFunctionsTypedByTheirDelegate()
        {
            var c = Read("N/C.as");
            // The function's parameter and result types come from Func<int, int>, and the
            // multiplication's result is wrapped in int().
            Assert.Matches(@"C_Apply_Func_2_Int32\(function \(x: int\): int \{\s+return int\(x \* 2\);\s+\}, v\)", c);
            // A parameterless anonymous method still takes the delegate's arguments, and reaches the
            // instance through a local, as `this` in a function expression is not the instance.
            Assert.Matches(@"var \$this: C = this;\s+return function \(\$0: String\): void \{\s+\$this\.C_Hidden\(\);", c);
        }

        [Fact]
        public void OperatorsStringIndexerAndRawTextBecomeCalls()
        {
            var c = Read("N/C.as");
            Assert.Contains("var v: V = V.op_Explicit_Int32_V(c);", c);
            // Operators on V become static calls named by operator and operand types; ++d becomes
            // an assignment from op_Increment nested inside the first addition.
            Assert.Matches(@"V\.op_Addition_V_V\(V\.op_Addition_V_V\(v = V\.op_Increment_V\(v\S*\), a\S*\), b\S*\)", c);
            // An implicit conversion, which C# leaves unwritten, is a call too.
            Assert.Matches(@"return V\.op_Addition_V_V\(a\S*, V\.op_Implicit_Int64_V\(n\)\);", c);
            // Indexing a string reads charCodeAt, so a char is a number; concatenating a char
            // turns it back into a string through String.fromCharCode.
            Assert.Contains("return s.charCodeAt(0);", c);
            Assert.Contains("return String.fromCharCode(s.charCodeAt(1)) + String.fromCharCode(c) + String.fromCharCode(c);", c);
            // The raw text call becomes its template, with {0} replaced by s.
            Assert.Contains("return s.length;", c);
            // A compound assignment reads its target's index once.
            Assert.Matches(@"a\.elements\[\((\$\d+) = i\+\+\)\] = int\(int\(a\.elements\[\1\]\) \* 3\);", c);
            var v = Read("N/V.as");
            Assert.Contains("public static function op_Addition_V_V(a: V, b: V): V {", v);
            Assert.Contains("public static function op_Explicit_Int32_V(x: int): V {", v);
        }

        [Fact]
        public void PropertiesBecomeAccessorsAndTheirUsesFollow()
        {
            var c = Read("N/C.as");
            // Auto and explicit properties both become get and set accessors named with the
            // declaring class.
            Assert.Contains("public function get C_Auto(): int {", c);
            Assert.Contains("public function set C_Auto(value: int): void {", c);
            Assert.Contains("public function get C_Count(): int {", c);
            // The indexer becomes ordinary get_Item and set_Item methods named by their parameter
            // types.
            Assert.Contains("public function C_get_Item_Int32(i: int): int {", c);
            Assert.Contains("public function C_set_Item_Int32_Int32(i: int, value: int): void {", c);
            Assert.Contains("return this.C_Count + this.C_get_Item_Int32(1);", c);
            Assert.Contains("this.C_Count = s.IShape_Area();", c);
            Assert.Contains("this.C_set_Item_Int32_Int32(2, this.C_Auto);", c);
            Assert.Contains("this.C_Auto++;", c);
            // An increment of an indexer element turns into a set of its get plus one, while a
            // property increment stays as it is.
            Assert.Contains("this.C_set_Item_Int32_Int32(3, this.C_get_Item_Int32(3) + 1);", c);
        }

        [Fact]
        public void OverrideStandsWhereABaseClassMemberIsOverridden()
        {
            var c = Read("N/C.as");
            // Size overrides Base's virtual method, so it is marked override and keeps the Base_
            // prefix.
            Assert.Contains("override public function Base_Size(): int", c);
            // Interface members take the interface's names, without override.
            Assert.Contains("public function IShape_Area(): int", c);
            Assert.Contains("public function get IShape_Name(): String", c);
            Assert.Contains("interface IShape", Read("N/IShape.as"));
            Assert.Contains("function IShape_Area(): int;", Read("N/IShape.as"));
            // A hiding member gets a name of its own; a struct's class overrides nothing.
            Assert.Contains("public function C_Hidden(): int", c);
            Assert.Contains("public function Object_GetHashCode(): int", Read("N/V.as"));
        }

        [Fact]
        public void SwitchDefaultAndReservedNames()
        {
            var c = Read("N/C.as");
            // The default case moves last, and case 1, which reached it by goto, is placed right
            // before it so falling through does the same; case 2 comes first.
            Assert.Matches(@"case 2:\s+return 2;\s+case 1:\s+a\.elements\[0\] = 1;\s+default:\s+a\.elements\[1\] = 4;\s+return 3;\s+\}", c);
            // Parameters named function and var get a $ prefix in both the signature and the body.
            Assert.Contains("C_Keyword_Int32_Int32($function: int, $var: int): int {\n\t\t\treturn $function + $var;", c);
        }

        [Fact]
        public void SwitchKeepsCodeThatABreakWouldChange()
        {
            // Neither switch may gain a default case, since the statements after each run whenever
            // k matches no case.
            var tree = new CSharpParser().Parse(@"class C { void M(int k) { while (true) {
    switch (k) { case 1: return; } k++; break; }
    switch (k) { case 1: k = 2; break; case 2: k = 3; break; } k--; } }");
            new RecoverSwitchDefaultCase().Run(tree);
            Assert.DoesNotContain("default", tree.ToString());
        }

        [Fact]
        public void LocalsOfOneFunctionGetDistinctNames()
        {
            // The field i1, the two loops' i and the two x's are the names that must be told
            // apart.
            var tree = new CSharpParser().Parse(@"class C { int i1; int M(int[] a) { int t = i1;
    for (int i = 0; i < 2; i++) t += i;
    for (int i = 0; i < 3; i++) { t -= i; Action f = delegate { t += i; }; }
    foreach (int x in a) t += x; try { } catch (Exception x) { t += x.HResult; } return t; } }");
            new UniquifyLocalVariables().Run(tree);
            var text = tree.ToString();
            Assert.Contains("for (int i = 0; i < 2; i++)", text);
            // i1 is a field used in the function, so the second i becomes i2.
            Assert.Contains("for (int i2 = 0; i2 < 3; i2++)", text);
            Assert.Contains("t -= i2;", text);
            // A captured local follows its renaming.
            Assert.Contains("delegate {\n\t\t\t\tt += i2;", text);
            // The catch variable clashes with the foreach's x and, with no x1 in use, becomes x1.
            Assert.Contains("catch (Exception x1) {\n\t\t\tt += x1.HResult;", text);
        }

        [Fact]
        public void PrimitiveKeywordsAndGenericParametersGetTheirCecilTypes()
        {
            const string source = "namespace N { public class G<T> { public T Id<U>(T x, U y) where U : T { int k = 0; return x; } } }";
            // The Cecil type and method are read from an assembly built from the same source, and
            // are what the two transforms resolve names against.
            var module = ModuleDefinition.ReadModule(new Conversion(source).Assembly);
            var type = module.GetType("N.G`1");
            var tree = new CSharpParser().Parse(source);
            var typeDeclaration = tree.Descendants.OfType<TypeDeclaration>().Single().WithAnnotation(type);
            typeDeclaration.Descendants.OfType<MethodDeclaration>().Single().AddAnnotation(type.Methods.First(m => m.Name == "Id"));
            // Primitive keywords are annotated first, then generic parameter references.
            new AnnotatePrimitiveTypes().Run(tree);
            new AnnotateGenericParameterReferences().Run(tree);

            var types = tree.Descendants.OfType<AstType>().ToList();
            Assert.Equal(MetadataType.Int32, types.OfType<PrimitiveType>().Single().OptionalTypeReference().MetadataType);
            var id = type.Methods.First(m => m.Name == "Id");
            // Every T resolves to the class's parameter and every U to the method's own, so the
            // two kinds are kept apart.
            Assert.All(types.OfType<SimpleType>().Where(t => t.Identifier == "T"), t => Assert.Same(type.GenericParameters[0], t.Annotation<GenericParameter>()));
            Assert.All(types.OfType<SimpleType>().Where(t => t.Identifier == "U"), t => Assert.Same(id.GenericParameters[0], t.Annotation<GenericParameter>()));
        }
    }
}
