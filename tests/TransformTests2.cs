/*
 * Checks what the C#-to-ActionScript conversion makes of small sources. Each test converts a
 * snippet, reads the generated .as files by namespace-and-type path, and matches expected
 * fragments with substring or regex assertions. Patterns put \w* or \S+ around member names, so
 * only the stable part of a generated name is pinned. Tests share no state, because each one runs
 * its own conversion.
 */
using Xunit;

namespace cil2as.Tests
{
    /// <summary>
    /// The second part of the pipeline's transforms, through conversions of mcs-built libraries:
    /// what each makes of a declaration and of its uses.
    /// </summary>
    public class TransformTests2
    {
        /// <summary>
        /// Wraps the snippet in namespace N, so class C is read from N/C.as. The closing brace goes
        /// on its own line, so a snippet ending in a line comment still closes.
        /// </summary>
        static Conversion Convert(string source)
        {
            var conversion = new Conversion("namespace N {\n" + source + "\n}").Run();
            // Passing Errors as the message shows the conversion's diagnostics when the exit code
            // is nonzero, instead of a bare false.
            Assert.True(conversion.ExitCode == 0, conversion.Errors);
            return conversion;
        }

        [Fact]
        public void RefAndOutGoThroughHolders()
        {
            var text = Convert(@"public class C {
    public int field; public int[] items = new int[1];
    public static void Swap(ref int a, ref int b) { int t = a; a = b; b = t; }
    public static bool Half(int v, out int half) { half = v / 2; return v % 2 == 0; }
    public int Use() { int x = 1, y = 2; Swap(ref x, ref y); int h; if (Half(x, out h)) return h; return y; }
    public void Fields() { Swap(ref field, ref items[0]); }
    public static void Pass(ref int a) { Swap(ref a, ref a); }
    [System.Runtime.InteropServices.DllImport(""native"")] static extern void Move(ref Pt p);
    [System.Runtime.InteropServices.DllImport(""native"")] static extern object Find(string name);
    public object Ext() { Pt q = new Pt(); Move(ref q); return Find(""q""); }
    public bool Tested() { return Half(7, out field); } }
public struct Pt { public int X; }").Read("N/C.as");
            // Both ref parameters become CLIByRef holders, and the swap reads and writes through
            // .value.
            Assert.Matches(@"function \w*Swap\w*\(a: CLIByRef, b: CLIByRef\): void", text);
            Assert.Contains("a.value = b.value;", text);
            // Only the out parameter becomes a holder; the by-value v keeps its int type.
            Assert.Matches(@"function \w*Half\w*\(v: int, half: CLIByRef\): Boolean", text);
            // Locals passed by reference live in holders, so reads after the call see the writes.
            Assert.Contains("var a: CLIByRef = new CLIByRef(1);", text);
            // An out local starts as an empty holder, since C# gives it no value before the call.
            Assert.Contains("var half: CLIByRef = new CLIByRef();", text);
            // The holders themselves are passed, not their values, so the callee's writes land in
            // them.
            Assert.Matches(@"Swap\w*\(a, b\);", text);
            Assert.Contains("return half.value;", text);
            // Fields and elements go through temporaries written back after the call.
            Assert.Matches(@"var \$0: CLIByRef = new CLIByRef\(this\.\S+\);", text);
            // Write-backs run in reverse order of the temporaries. For Swap(ref field, ref
            // items[0]), field goes into $0 and items[0] into $1, then $1 is stored to the element
            // before $0 is stored to the field.
            Assert.Matches(@"Swap\w*\(\$0, \$1\);\s+this\.\S+\[0\] = \$1\.value;\s+this\.\S+ = \$0\.value;", text);
            // Where the call's value is used, the field is written back right after the call.
            Assert.Matches(@"return \[\w*Half\w*\(7, (\$\d) = new CLIByRef\(\)\), this\.\S+ = \1\.value\]\[0\];", text);
            // A holder parameter is passed on as it is.
            Assert.Matches(@"Swap\w*\(a, a\);", text);
            // An extern method marshals the struct in its holder; the caller passes the holder uncopied.
            Assert.Matches(@"= Pt\.SizeOf;[\s\S]*p\.value\.MarshalTo\(p_ptr\);", text);
            // The caller hands its holder to Move as it is, with no copy of the struct.
            Assert.Matches(@"Move\w*\(\w+\);", text);
            // The data block is released before an object result is returned.
            Assert.Matches(@"ReleaseStorageForDataBlock\(dataPtr\);\s+return UnityNative\.marshallmap\.getObjectWithId", text);
        }

        [Fact]
        public void SerializableClassesRemapTheirUnityObjectFields()
        {
            // UnityEngine.Object is declared in the source itself, so Tex derives from it with no
            // other library.
            var conversion = new Conversion(@"namespace UnityEngine { public class Object { } }
namespace N { public class Holder { public class Tex : UnityEngine.Object { } }
[System.Serializable] public class Saved { public Holder.Tex tex; } }").Run();
            // The same check as Convert, made here by hand because this source declares its own
            // namespaces instead of the N wrapper.
            Assert.True(conversion.ExitCode == 0, conversion.Errors);
            // A field of a nested type is a single reference too.
            Assert.Contains("this.Saved$tex$ = Holder_Tex(remapper.GetNewInstanceToReplaceOldInstance(this.Saved$tex$));", conversion.Read("N/Saved.as"));
        }

        [Fact]
        public void NullablesAndMappedMembers()
        {
            // Covers a nullable int and a nullable struct, plus library calls that map to
            // ActionScript built-ins.
            var text = Convert(@"public class C {
    public int? count; public Point? at;
    public int Read() { if (count.HasValue) return count.Value; return at.HasValue ? 1 : 0; }
    public double Lib(string s) { System.Console.WriteLine(s.ToUpper()); return s.Length + System.Math.Sqrt(s.IndexOf(""a"")); } }
public struct Point { public int X; }").Read("N/C.as");
            // int cannot hold null in ActionScript, a struct's class can.
            Assert.Contains(": Object;", text);
            // Point? keeps the type Point, since a class reference can already be null.
            Assert.Contains(": Point;", text);
            // HasValue becomes a null test, and Value becomes an int() cast of the Object-typed
            // field.
            Assert.Matches(@"if \(this\.\S+ != null\) \{\s+return int\(this\.\S+\);", text);
            // Console.WriteLine maps to trace and ToUpper maps to toUpperCase.
            Assert.Contains("trace(s.toUpperCase());", text);
            Assert.Contains("s.length", text);
            // Math.Sqrt and IndexOf map to their lower-case ActionScript forms.
            Assert.Contains("Math.sqrt(s.indexOf(\"a\"))", text);
        }

        [Fact]
        public void GenericsTakeErasedNamesAndCasts()
        {
            var conversion = Convert(@"public class Box<T> { T value; public Box(T v) { value = v; } public T Get() { return value; } }
public class Ordered<T> where T : System.IComparable<T> { public T Max(T a, T b) { return a.CompareTo(b) > 0 ? a : b; } }
public class Cell<T> { public virtual T Put(T x) { return x; } } public class IntCell : Cell<int> { public override int Put(int x) { return x + 1; } }
public static class U { public static T Same<T>(T v) { return v; }
    public static string Use() { Box<string> box = new Box<string>(""a""); int i = Same(3); return box.Get() + i; } }");
            var box = conversion.Read("N/Box$1.as");
            // The generic arity goes into the name: Box<T> becomes Box$1.
            Assert.Contains("class Box$1 ", box);
            // T is erased to Object.
            Assert.Matches(@"function \w*Get\(\): Object", box);
            // A constrained T is erased to its constraint, IComparable$1, instead of Object.
            Assert.Matches(@"function \w*Max\w*\(a: IComparable\$1, b: IComparable\$1\): IComparable\$1", conversion.Read("N/Ordered$1.as"));
            var use = conversion.Read("N/U.as");
            // The pattern accepts the name with or without the U_ prefix and the _T suffix.
            Assert.Matches(@"function (U_)?Same\$1(_T)?\(v: Object\): Object", use);
            // The new expression takes no arguments; constructors are separate methods called on
            // the new instance, as ConstructorsNestedAndStaticClasses shows.
            Assert.Contains("var box: Box$1 = new Box$1()", use);
            // The erased Object result is cast back with int() where C# expects an int.
            Assert.Matches(@"int\((U_)?Same\$1(_T)?\(3\)\)", use);
            // A string use of the erased result gets an as String cast.
            Assert.Matches(@"\(box\.\w*Get\(\) as String\)", use);
            // The override keeps the base's erased Object signature, because an ActionScript
            // override must match the method it overrides, and it unboxes x with int() before
            // adding.
            Assert.Matches(@"override public function \w*Put\w*\(x: Object\): Object \{\s*return int\(x\) \+ 1;", conversion.Read("N/IntCell.as"));
        }

        [Fact]
        public void StructsAreCopiedWhereCSharpCopiesThem()
        {
            // P nests the struct Q, returns this from Self, and chains this() in its constructor.
            // C copies P values through locals, fields, array elements and an unboxing cast.
            var conversion = Convert(@"public struct P { public double X; public Q Q; public P Self() { return this; } public P(double x) : this() { X = x; } }
public struct Q { public int Y; public bool B; public override string ToString() { return ""q""; } }
public class C { public P p; public P[] all = new P[1];
    public double Use(P a) { P b = a; b.X = 1; p = b; all[0] = p; P c = new P(); return Len(b) + c.X; }
    public P Unbox(object o) { P d = (P) o; d.X = 2; return d; }
    static double Len(P v) { return v.X; } }");
            var declaration = conversion.Read("N/P.as");
            // A struct's class is final.
            Assert.Contains("final class P ", declaration);
            // A struct's class extends ValueType, whose members it overrides; this() leaves the default instance.
            Assert.Contains("final class P extends ValueType ", declaration);
            Assert.Contains("override public function toString(): String", conversion.Read("N/Q.as"));
            // The this() initializer produces no assignment to this.
            Assert.DoesNotContain("this = ", declaration);
            // A double field gets an explicit 0, because ActionScript's default for Number is NaN.
            Assert.Contains("var X: Number = 0;", declaration);
            // A nested struct field starts as Q's default instance, not null.
            Assert.Contains("var Q: Q = Q.$DefaultValue();", declaration);
            // ActionScript's own default of an int is already 0 (ActionScriptDefaultValueProvider).
            Assert.Contains("var Y: int;", conversion.Read("N/Q.as"));
            // Returning this hands back a copy, so the caller cannot change the original.
            Assert.Contains("return this.$Copy();", declaration);
            // $Copy copies field by field and calls $Copy on nested struct fields, so the copy
            // shares no Q with the original.
            Assert.Matches(@"function \$Copy\(\): P \{\s+var copy: P = new P\(\);\s+copy\.X = this\.X;\s+copy\.Q = this\.Q\.\$Copy\(\);\s+return copy;", declaration);
            var use = conversion.Read("N/C.as");
            // Assigning a struct local copies it, so b.X = 1 leaves the caller's a unchanged.
            Assert.Contains("var v: P = a.$Copy();", use);
            // A struct field of a class starts as the default struct; unboxing copies.
            Assert.Matches(@"var \S+: P = P\.\$DefaultValue\(\);", use);
            // Unboxing copies, so d.X = 2 does not alter the boxed object o.
            Assert.Matches(@"= P\(\w+\)\.\$Copy\(\);", use);
            // Storing into a field copies.
            Assert.Matches(@"this\.\S+ = v\.\$Copy\(\);", use);
            // Storing into an array element copies.
            Assert.Matches(@"\[0\] = this\.\S+\.\$Copy\(\);", use);
            // A value just made is not copied: new P() is read as default(P).
            Assert.Matches(@"return \w*Len\w*\(v\.\$Copy\(\)\) \+ P\.\$DefaultValue\(\)\.X;", use);
        }

        [Fact]
        public void DelegatesBecomeFunctions()
        {
            var conversion = Convert(@"public delegate int F(int v);
public class Counter { public int step = 2; public int Add(int v) { return v + step; } }
public class C { F all;
    public static int Twice(int v) { return v * 2; }
    public int Use() { var c = new Counter(); F f = Twice; F f2 = new F(c.Add); all += f; all -= f2; return f(1) + f2.Invoke(2); } }");
            // A delegate type gets no file of its own.
            Assert.False(conversion.Exists("N/F.as"));
            var text = conversion.Read("N/C.as");
            // A field of delegate type is typed Function.
            Assert.Contains(": Function;", text);
            // A static method group becomes a plain function reference.
            Assert.Matches(@"var f: Function = \w*Twice\w*;", text);
            // An instance method is referenced through its object. ActionScript method closures
            // keep their this, so c.Add still reads c's step.
            Assert.Matches(@"var f2: Function = counter\.\S*Add\S*;", text);
            // += on a delegate field becomes CLIDelegate.Combine.
            Assert.Matches(@"= CLIDelegate\.Combine\(this\.\S+, f\);", text);
            // -= becomes CLIDelegate.Remove.
            Assert.Matches(@"= CLIDelegate\.Remove\(this\.\S+, f2\);", text);
            // Both a direct call and Invoke become plain function calls.
            Assert.Contains("return f(1) + f2(2);", text);
        }

        [Fact]
        public void ConstructorsNestedAndStaticClasses()
        {
            var conversion = Convert(@"public class Shape { public string name;
    public Shape(string n) { name = n; while (name.Length < 3) { if (name == ""a"") return; name += ""!""; } name = ""x""; }
    public Shape() : this(""shape"") { } }
public class Circle : Shape { public Circle(double r) : base(""circle"") { } public Circle() { } }
public class Filled : Shape { public System.Collections.Generic.List<int> items = new System.Collections.Generic.List<int> { 1 }; }
public class Outer { public class Inner { public int v; } public Inner Make() { return new Inner(); } }
public static class Util { public static Circle Make() { return new Circle(2.0); } }");
            var shape = conversion.Read("N/Shape.as");
            // No ActionScript constructor is emitted under the class name.
            Assert.DoesNotContain("function Shape(", shape);
            // A C# constructor becomes a named method that returns Shape, so it can be chained
            // after new.
            Assert.Contains("function Shape_Constructor_String(n: String): Shape", shape);
            // The early return inside the loop becomes return this, so callers chaining the call
            // still get the instance.
            Assert.Matches(@"\{\s+return this;\s+\}", shape);
            // The this("shape") initializer becomes a call on this, followed by return this.
            Assert.Matches(@"function Shape_Constructor\(\): Shape \{\s+this\.Shape_Constructor_String\(""shape""\);\s+return this;", shape);
            var circle = conversion.Read("N/Circle.as");
            // base("circle") becomes a super call to the matching constructor method.
            Assert.Contains("super.Shape_Constructor_String(\"circle\");", circle);
            // Without an initializer the base class's parameterless constructor is called.
            Assert.Matches(@"function Circle_Constructor\(\): Circle \{\s+super\.Shape_Constructor\(\);", circle);
            // A base call that the decompiler leaves after the field initializers is the only one.
            Assert.Matches(@"function Filled_Constructor\(\): Filled \{\s+var list[^}]+= list;\s+super\.Shape_Constructor\(\);\s+return this;", conversion.Read("N/Filled.as"));
            var util = conversion.Read("N/Util.as");
            // A static class becomes a final class.
            Assert.Contains("public final class Util ", util);
            // The new instance is built with no arguments, then its constructor method is called;
            // 2.0 is printed as 2.
            Assert.Contains("return new Circle().Circle_Constructor_Double(2);", util);
            var inner = conversion.Read("N/Outer_Inner.as");
            // A nested class is named Outer_Inner and gets its own file.
            Assert.Contains("class Outer_Inner ", inner);
            // The enclosing class is not declared in the nested class's file.
            Assert.DoesNotContain("class Outer ", inner);
            Assert.Matches(@"function \w*Make\(\): Outer_Inner", conversion.Read("N/Outer.as"));
            Assert.Contains("new Outer_Inner().Inner_Constructor()", conversion.Read("N/Outer.as"));
        }
    }
}
