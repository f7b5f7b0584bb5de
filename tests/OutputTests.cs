/*
 * Checks the ActionScript and JavaScript printers in two ways: by converting a small library end
 * to end and matching patterns in the written files, and by parsing C# members into a class C,
 * optionally changing the tree, and printing only that type. Print wraps the members in namespace
 * ns and class C : B, and Body removes what the wrapper adds, so expected texts are just the
 * trimmed member lines. RenameA shows, through its renamed output, which children of the
 * ActionScript-only nodes the tree walk visits.
 */
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using cil2as.Decompiler.Ast;
using cil2as.Decompiler.Transforms;
using cil2as.Extensions;
using ICSharpCode.NRefactory.CSharp;
using Xunit;

namespace cil2as.Tests
{
    /// <summary>
    /// The printer's rules, on trees parsed from C# and printed by the ActionScript writer.
    /// </summary>
    public class OutputTests
    {
        /// <summary>
        /// change runs on the parsed tree before printing, so a test can remove nodes the parser
        /// keeps or add ones it leaves out.
        /// </summary>
        static string Print(string members, System.Action<SyntaxTree> change = null)
        {
            var tree = new CSharpParser().Parse("namespace ns { class C : B { " + members + " } }");
            if (change != null) change(tree);
            return Print(tree);
        }

        static void RemoveParentheses(SyntaxTree tree)
        {
            // ToList copies the sequence first, because replacing nodes while enumerating
            // Descendants would change what is being walked; afterwards only the printer decides
            // where parentheses go.
            foreach (var parentheses in tree.Descendants.OfType<ParenthesizedExpression>().ToList())
                parentheses.ReplaceWith(parentheses.Expression.Detach());
        }

        static string Print(SyntaxTree tree)
        {
            var text = new StringWriter();
            // Only the first type declaration is written, indented with tabs.
            new ActionScriptTypeDeclarationWriter().WriteTo(new IndentedTextWriter(text, "\t"), tree.Descendants.OfType<TypeDeclaration>().First());
            // Carriage returns are removed so expected texts can use bare newlines on any
            // platform.
            return text.ToString().Replace("\r", "");
        }

        static string Body(string text)
        {
            // Lines are trimmed and empty ones dropped before the wrapper's first two and last two
            // lines are cut off; with one member, what remains is that member.
            var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            // With fewer than four lines Take gets a negative count and the result is empty.
            return string.Join("\n", lines.Skip(2).Take(lines.Count - 4));
        }

        /// <summary>
        /// Used by both start tests: an interface method with a loop, a field initializer, a type
        /// test with an interface cast, a derived class Y, and G outside any namespace.
        /// </summary>
        const string Library = @"namespace ns { public interface I { int M(int a); }
public class X : I { int f = 1; public int M(int a) { while (a > 0) a--; return a * f; }
public int N(object o) { return o is X ? ((I)o).M(1) : 0; } }
public class Y : X { } }
public class G { }";

        [Fact]
        public void StartCommandWritesActionScript()
        {
            var conversion = new Conversion(Library).Run();
            Assert.Equal(0, conversion.ExitCode);
            var x = conversion.Read("ns/X.as");
            Assert.StartsWith("package ns {", x);
            // The base class and the field's final name are matched loosely with \w+ and \S*, so
            // only their shape is pinned.
            Assert.Matches(@"public class X extends \w+ implements I \{", x);
            Assert.Matches(@"public var \S*f\S*: int", x);
            // The implementing method takes the interface's I_M_Int32 name, and the braceless
            // while body gains braces.
            Assert.Matches(@"public function I_M_Int32\(a: int\): int \{\s+while \(a > 0\) \{\s+a--;", x);
            Assert.Contains("function I_M_Int32(a: int): int;", conversion.Read("ns/I.as"));
            // G, having no namespace, is written at the output root in an unnamed package, with
            // any imports before the class.
            Assert.Matches(@"^package \{\s+(import .*\s+)*public class G ", conversion.Read("G.as"));
        }

        [Fact]
        public void StartCommandWritesJavaScript()
        {
            // --js writes .js files; the js namespace adds an enum with an explicit value, a
            // virtual property overridden with base access, a protected field read through base,
            // and a default struct value.
            var conversion = new Conversion(Library + @"namespace js { public enum K { A, B = 5 }
public class P { protected int size = 2; public virtual string Name { get { return ""p""; } set { } } }
public class Q : P { public override string Name { get { return ""q"" + base.Name + base.size; } set { base.Name = value; } }
public System.Collections.Generic.KeyValuePair<string, int> Pair() { return default(System.Collections.Generic.KeyValuePair<string, int>); } } }").Run("--js");
            Assert.Equal(0, conversion.ExitCode);
            var x = conversion.Read("ns/X.js");
            Assert.StartsWith("$namespace('ns');", x);
            Assert.Contains("ns.X = function () { return this; };", x);
            Assert.Matches(@"ns.X.prototype.I_M_Int32 = function \(a\) \{\s+while \(a > 0\) \{\s+a--;", x);
            // Types are functions on their namespace object, methods go on the prototype, and no
            // ActionScript type annotations remain.
            Assert.DoesNotContain(": int", x);
            Assert.Matches(@"o instanceof \S*X\) \? \(?o\)?\.I_M_Int32\(1\)", x);
            // A function expression has no super: a base call goes through the base prototype.
            Assert.Matches(@"ns\.Y\.prototype\.base\.X_Constructor\.call\(this\);", conversion.Read("ns/Y.js"));
            // An interface has no class base type, so no prototype is inherited.
            Assert.Matches(@"^\$namespace\('ns'\);\s+ns\.I = function \(\) \{ return this; \};\s+ns\.I\.prototype\.I_M_Int32 = function \(a\)", conversion.Read("ns/I.js"));
            // One property with both accessors; base members read and write through this and the base prototype.
            var q = conversion.Read("js/Q.js");
            Assert.Matches(@"Object\.defineProperty\(js\.Q\.prototype, 'P_Name', \{\s+get: function \(\) \{\s+return ""q"" \+ Reflect\.get\(js\.Q\.prototype\.base, 'P_Name', this\) \+ this\.P\$size\$;\s+\},\s+set: function \(value\) \{\s+Reflect\.set\(js\.Q\.prototype\.base, 'P_Name', value, this\);\s+\}\s+\}\);", q);
            // Matching exactly once shows both accessors share one defineProperty call rather than
            // one call each.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(q, @"defineProperty\(js\.Q\.prototype, 'P_Name'"));
            // default of a struct type becomes a call to that type's $DefaultValue.
            Assert.Contains("return KeyValuePair.$DefaultValue();", q);
            // An enum's constructor is its type's function, and calls the base type's on this.
            var k = conversion.Read("js/K.js");
            Assert.StartsWith("$namespace('js');\n\njs.K = function ($name, $value) {\n\tjs.K.prototype.constructor.call(this, $name, $value);\n};", k.Replace("\r", ""));
            // None of the three files may contain super or the ActionScript generic syntax ".<".
            Assert.All(new[] { x, q, k }, text => Assert.DoesNotMatch(@"super|\.<", text));
        }

        [Fact]
        public void ParenthesesComeBackWhereThePrecedenceNeedsThem()
        {
            // RemoveParentheses strips every pair before printing, so each one in the expected
            // text was put back by the printer's precedence rules.
            var text = Print(@"int M() {
a = (b + c) * d - (e - f);
a = b - c - d;
a = (b ? c : d) ? (e = f) : g;
a = ((b + c).d)(-(-e), -(--f), (-1).ToString(), (2).ToString());
a = !(b is D) && (c as D) == null || (d || e) && f;
return (a = b) == (c == d);
}", RemoveParentheses);
            // Needless pairs stay out: -(-e) prints as "- -e" with a space so it cannot read as a
            // decrement, and the pairs around the call target and around "c as D" vanish; pairs
            // around conditionals, assignments and looser operands return.
            Assert.Equal(@"public function M(): int {
a = (b + c) * d - (e - f);
a = b - c - d;
a = (b ? c : d) ? (e = f) : g;
a = (b + c).d(- -e, - --f, (-1).ToString(), (2).ToString());
a = !(b is D) && c as D == null || (d || e) && f;
return (a = b) == (c == d);
}", Body(text));
        }

        [Fact]
        public void StringsAreEscapedAndNumbersAreInvariant()
        {
            var text = Print(@"void M() { a = ""q\""b\\s\n\t\r\0é\u2028"" + 'A' + 1.5 + 1e30 + -2 + 0.25f; }");
            Assert.Contains(@"a = ""q\""b\\s\n\t\r\u0000\u00e9\u2028"" + 65 + 1.5 + 1E+30 + -2 + 0.25;", text);
        }

        [Fact]
        public void StatementsKeepTheirShape()
        {
            // The change gives the anonymous method a return type the parser does not set, which
            // is where the printed function's ": int" comes from.
            var text = Print(@"public C(int a) : base(a) { x = a; }
int M(string s, int n = 2) {
switch (n) { case 1: case 2: n++; break; default: return 0; }
try { n = (int)s.Length; } catch (E e) { throw; } catch { n = 1; } finally { n--; }
for (int i = 0, j = 1; i < n; i++, j--) if (i == j) continue; else if (i > j) break; else n = 0;
do { x: n--; } while (n > 0);
int[] v = new int[] { 1, 2 };
return M(delegate(int k) { return k; });
}", tree => tree.Descendants.OfType<AnonymousMethodExpression>().Single().AddChild(new PrimitiveType("int"), Roles.Type));
            // The constructor's base call becomes a leading super(a), a bare rethrow names the
            // caught variable, an unnamed catch gets $e, casts become int() calls, embedded
            // statements gain braces, and the array initializer becomes a Vector.<int> of a list;
            // the final Replace matches the lowercase string written in the source.
            Assert.Equal(@"function C(a: int) {
super(a);
x = a;
}
public function M(s: String, n: int = 2): int {
switch (n) {
case 1:
case 2:
n++;
break;
default:
return 0;
}
try {
n = int(s.Length);
} catch (e: E) {
throw e;
} catch ($e) {
n = 1;
} finally {
n--;
}
for (var i: int = 0, j: int = 1; i < n; i++, j--) {
if (i == j) {
continue;
} else if (i > j) {
break;
} else {
n = 0;
}
}
do {
x:
n--;
} while (n > 0);
var v: Vector.<int> = Vector.<int>([1, 2]);
return M(function (k: int): int {
return k;
});
}".Replace("String", "string"), Body(text));
        }

        [Fact]
        public void ActionScriptNodesPrintAndTheirChildrenAreWalked()
        {
            var tree = new CSharpParser().Parse("namespace ns { class C : B { void M() { } } }");
            var body = tree.Descendants.OfType<BlockStatement>().First();
            // The ActionScript-only nodes are added by hand to the empty method body.
            body.Add(new DeleteExpression { Expression = new IdentifierExpression("a").Member("b") });
            body.Add(new InExpression { Left = new PrimitiveExpression("b"), Right = new IdentifierExpression("a") });
            // The name "I.y", holding a dot, is quoted as a key, while x is written bare.
            body.Add(new ObjectLiteralExpression(new[] { new NamedArgumentExpression("x", new ListLiteralExpression(new Expression[] { new IdentifierExpression("a"), new PrimitiveExpression(1) })), new NamedArgumentExpression("I.y", new NullReferenceExpression()) }));
            // {0} and {1} are replaced by the arguments at those indexes, the addition getting
            // parentheses as a call target, and {x}, which names no index, is left as written.
            body.Add(new RawTextExpression("{1}.f({0}) {x}", new Expression[] { new IdentifierExpression("a"), new BinaryOperatorExpression(new IdentifierExpression("a"), BinaryOperatorType.Add, new PrimitiveExpression(2)) }));
            // Every identifier is then renamed, so a z in the output shows the walk reached that
            // child.
            new RenameA().Run(tree);
            Assert.Equal(@"public function M(): void {
delete z.b;
""b"" in z;
{x: [z, 1], ""I.y"": null};
(z + 2).f(z) {x};
}", Body(Print(tree)));
        }

        class RenameA : DepthFirstAstTransform
        {
            public override object VisitIdentifierExpression(IdentifierExpression identifierExpression, object data)
            {
                // Returning without visiting further is enough, as an identifier has no children
                // to reach.
                identifierExpression.ReplaceWith(new IdentifierExpression("z"));
                return null;
            }
        }
    }
}
