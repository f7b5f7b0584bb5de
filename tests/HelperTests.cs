/*
 * Checks the helper rules behind enum erasure, array erasure, error wrapping, interface forwarders
 * and nested-type setup. Each rule runs through one transform on a hand-built NRefactory tree
 * whose nodes carry the Cecil annotations that transform reads. The last two tests convert small
 * C# libraries end to end. Module is read once from the assembly built from Source, and Types and
 * Inference are built over it and shared by every test, so a test only looks up types by name.
 * Results are compared as text through Lines and Text, which remove the printer's space before a
 * call or index bracket.
 */
using System;
using System.Linq;
using cil2as.Configuration;
using cil2as.Decompiler;
using cil2as.Decompiler.Services;
using cil2as.Decompiler.Transforms;
using cil2as.Extensions;
using ICSharpCode.Decompiler.ILAst;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using Xunit;

namespace cil2as.Tests
{
    /// <summary>
    /// The rules that the helper services decide, each seen through a transform that uses them, on
    /// trees annotated the way the decompiler annotates them.
    /// </summary>
    public class HelperTests
    {
        private const string Source = @"
public enum E { A = 1, B = 2 }
public struct S { public int X; }
public interface I { void M(); int P { get; } }
public class Base { public void M() {} }
public class Derived : Base, I { int I.P { get { return 1; } } }
public class MoreDerived : Derived, I {}
public class Own : I { public void M() {} public int P { get { return 2; } } }
public class Outer { public class Inner {} }";

        /// <summary>
        /// Static initializers run in textual order, so this must stay above Types and Inference;
        /// moved below them, they would be built from a null Module.
        /// </summary>
        private static readonly ModuleDefinition Module = ModuleDefinition.ReadModule(new Conversion(Source).Assembly);
        /// <summary>
        /// Types builds the primitive AST types such as Types.Int() and exposes the TypeSystem the
        /// array tests take element types from; Inference reuses it to find an operand's type.
        /// </summary>
        private static readonly PrimitiveTypeBuilder Types = new PrimitiveTypeBuilder(new FilteredDefinitionProvider(AnyMemberDefinitionFilter.Default, new[] {Module}));
        private static readonly TypeInference Inference = new TypeInference(Types);

        private static TypeDefinition Type(string name)
        {
            // Cecil takes the full name here, with a slash between an outer and a nested type, as
            // in Type("Outer/Inner"); an unknown name gives null.
            return Module.GetType(name);
        }

        private static Expression Variable(string name, TypeReference type)
        {
            // The ILVariable annotation is what carries the variable's type, so an identifier
            // built without it, like "unknown" below, has no type the transforms can find.
            return new IdentifierExpression(name).WithAnnotation(new ILVariable {Name = name, Type = type});
        }

        private static Expression NewArray(TypeReference elementType, params Expression[] lengths)
        {
            // The type is written in its ActionScript form and the node is annotated with a
            // one-dimensional ArrayType of the element, the information EraseArrays chooses its
            // factory call from.
            var array = new ArrayCreateExpression {Type = ActionScriptAstNodeBuilder.AstTypeFor(elementType)};
            array.Arguments.AddRange(lengths);
            return array.WithTypeInformation(new ArrayType(elementType));
        }

        private static string Lines(BlockStatement block)
        {
            // One statement per line, so expected texts list the rewritten statements in block
            // order.
            return string.Join("\n", block.Statements.Select(Text));
        }

        private static string Text(AstNode node)
        {
            // Printed text has a space before "(" and "[", so "M ()" compares as "M()"; Trim drops
            // the whitespace around a statement.
            return node.ToString().Trim().Replace(" (", "(").Replace(" [", "[");
        }

        [Fact]
        public void EnumOperandsAreFoundThroughVariableFieldLiteralAndParenthesesAnnotations()
        {
            var e = Type("E");
            // E.B written as a type member access and annotated with its field definition, the
            // field form of an enum operand.
            var b = new TypeReferenceExpression(ActionScriptAstNodeBuilder.AstTypeFor(e)).Member("B").WithAnnotation(e.Fields.Single(f => f.Name == "B"));
            // Each statement reaches E by a different annotation: a variable, a variable in
            // parentheses, a cast to E, a field, and a string concatenation; the last cast is of
            // an unannotated identifier.
            var block = new BlockStatement
            {
                new CastExpression(Types.Int(), Variable("e", e)),
                new CastExpression(Types.Int(), new ParenthesizedExpression(Variable("e", e))),
                new CastExpression(ActionScriptAstNodeBuilder.AstTypeFor(e), new PrimitiveExpression(1)),
                new BinaryOperatorExpression(Variable("e", e), BinaryOperatorType.BitwiseOr, b),
                new BinaryOperatorExpression(new PrimitiveExpression("e: "), BinaryOperatorType.Add, Variable("e", e)),
                new CastExpression(Types.Int(), new IdentifierExpression("unknown"))
            };
            // Run rewrites the block in place, which is why the same block is printed afterwards.
            new EraseEnums(Types, Inference).Run(block);
            // A cast to int reads .value, a cast to E goes through E.ValueOf, an operator on two
            // enums works on their values and converts back, concatenation keeps the enum object,
            // and the untyped cast stays as written.
            Assert.Equal(string.Join("\n",
                "e.value;",
                "(e).value;",
                "E.ValueOf(1);",
                "E.ValueOf(e.value | E.B.value);",
                "\"e: \" + e;",
                "(int)unknown;"), Lines(block));
            // Equality compares values; a number operand is one already.
            var compared = new BlockStatement
            {
                new BinaryOperatorExpression(Variable("e", e), BinaryOperatorType.InEquality, new PrimitiveExpression(0)),
                new BinaryOperatorExpression(Variable("e", e), BinaryOperatorType.Add, new PrimitiveExpression(1)),
                new BinaryOperatorExpression(new PrimitiveExpression(1), BinaryOperatorType.Add, Variable("e", e))
            };
            new EraseEnums(Types, Inference).Run(compared);
            // Inequality with a number unwraps only the enum side, while an addition converts its
            // sum back to E whichever side the enum stands on.
            Assert.Equal("e.value != 0;\nE.ValueOf(e.value + 1);\nE.ValueOf(1 + e.value);", Lines(compared));
        }

        [Fact]
        public void ArraysAreBuiltByElementKindWithTheElementDefaultValue()
        {
            // Every length argument below is a clone of n, because a node can have only one
            // parent.
            var system = Types.TypeSystem;
            var n = Variable("n", system.Int32);
            // Element kind picks the factory: int, bool and double get NewArrayOfPrimitive with
            // the element default 0, false or 0, byte its own length-only factory, struct S
            // NewArrayOfValueType, and string NewArrayWithLength.
            var block = new BlockStatement
            {
                NewArray(system.Int32, n.Clone()),
                NewArray(system.Boolean, n.Clone()),
                NewArray(system.Double, n.Clone()),
                NewArray(system.Byte, n.Clone()),
                NewArray(Type("S"), n.Clone()),
                NewArray(system.String, n.Clone()),
                new AssignmentExpression(new IndexerExpression(Variable("a", new ArrayType(system.Int32)), n.Clone()), new PrimitiveExpression(1)),
                new IndexerExpression(Variable("a", new ArrayType(system.Int32)), n.Clone()),
                new UnaryOperatorExpression(UnaryOperatorType.PostIncrement, new IndexerExpression(Variable("a", new ArrayType(system.Int32)), n.Clone()))
            };
            new EraseArrays(Inference, Types).Run(block);
            // Element access goes through the elements member; a plain read is cast back to int,
            // while an assignment target and an increment are not.
            Assert.Equal(string.Join("\n",
                "CLIArrayFactory.NewArrayOfPrimitive(typeof(int), 0, n);",
                "CLIArrayFactory.NewArrayOfPrimitive(typeof(bool), false, n);",
                "CLIArrayFactory.NewArrayOfPrimitive(typeof(double), 0, n);",
                "CLIArrayFactory.NewByteArrayWithLength(n);",
                "CLIArrayFactory.NewArrayOfValueType(typeof(S), n);",
                "CLIArrayFactory.NewArrayWithLength(typeof(string), n);",
                "a.elements[n] = 1;",
                "(int)a.elements[n];",
                "a.elements[n]++;"), Lines(block));
        }

        [Fact]
        public void ErrorsInErrorLoggingTransformsCarryTheirNode()
        {
            // A two-dimensional creation with an initializer, which EraseArrays refuses with an
            // InvalidNodeException naming this very node.
            var refused = new ArrayCreateExpression {Type = Types.Int(), Arguments = {new PrimitiveExpression(2), new PrimitiveExpression(2)}, Initializer = new ArrayInitializerExpression(new PrimitiveExpression(1))}
                .WithTypeInformation(new ArrayType(Types.TypeSystem.Int32, 2));
            var notSupported = Assert.Throws<InvalidNodeException>(() => new EraseArrays(Inference, Types).Run(new BlockStatement {refused}));
            Assert.Same(refused, notSupported.SourceNode);
            // The message starts with the node's source text, so the refused construct shows in
            // the error.
            Assert.StartsWith("Not supported: new int[2, 2]", notSupported.Message);

            // An array creation the decompiler left untyped fails inside EraseArrays with a plain
            // exception, which comes out wrapped with the node being visited.
            var untyped = new ArrayCreateExpression {Type = Types.Int(), Arguments = {new PrimitiveExpression(2)}};
            // The plain failure comes out as a ConversionException whose SourceNode is the visited
            // node and whose InnerException keeps the original.
            var failure = Assert.Throws<ConversionException>(() => new EraseArrays(Inference, Types).Run(new BlockStatement {untyped}));
            Assert.Same(untyped, failure.SourceNode);
            Assert.NotNull(failure.InnerException);
        }

        [Fact]
        public void InterfaceMethodsImplementedExplicitlyOrByABaseClassGetForwarders()
        {
            // The empty declaration gets its Cecil type annotation, through which the transform
            // sees the interfaces and base chain; each added method prints as name:statement.
            string Forwarders(string typeName)
            {
                var declaration = new TypeDeclaration {Name = typeName}.WithAnnotation(Type(typeName));
                new IntroduceMissingInterfaceImplementations().Run(declaration);
                return string.Join(", ", declaration.Members.OfType<MethodDeclaration>().Select(m => m.Name + ":" + Text(m.Body.Statements.Single())));
            }

            // Derived gets an M that calls the base class's M and a get_P that goes through the
            // explicitly implemented interface member; MoreDerived, whose base already implements
            // I, and Own, whose public members implement it, get none.
            Assert.Equal("M:base.M();, get_P:return this.I.get_P;", Forwarders("Derived"));
            Assert.Equal("", Forwarders("MoreDerived"));
            Assert.Equal("", Forwarders("Own"));
        }

        [Fact]
        public void ANestedClassGetsTheObjectBaseTypeAndTheTypeGetterLikeItsOuterClass()
        {
            var inner = new TypeDeclaration {Name = "Inner"}.WithAnnotation(Type("Outer/Inner"));
            var outer = new TypeDeclaration {Name = "Outer", Members = {inner}}.WithAnnotation(Type("Outer"));
            // The namespace is created only to give outer a parent, which adding it to Members
            // does; the declaration itself is not kept.
            new NamespaceDeclaration {Name = "", Members = {outer}};
            new IntroduceCLIObjectBaseType().Run(outer);
            new IntroduceReflectionType().Run(outer);
            // Both transforms ran on outer alone, so inner passing as well shows they reach nested
            // types: each ends with the single base CLIObject and a $Type member.
            foreach (var type in new[] {outer, inner})
            {
                Assert.Equal("CLIObject", Text(type.BaseTypes.Single()));
                Assert.Contains(type.Members, m => m.Name == "$Type");
            }
        }

        [Fact]
        public void ALibraryOfTheCommonConstructsConvertsThroughTheHelpers()
        {
            // One sample of each construct the helpers handle: a plain and a flags enum, plain and
            // jagged arrays, an event subscription, a serializable class, a DllImport method, and
            // an interface method supplied by a base class.
            var c = new Conversion(@"
using System; using System.Runtime.InteropServices;
namespace Sample {
    public enum Color { Red, Green }
    [Flags] public enum Access { None = 0, Read = 1, Write = 2 }
    public class Arrays {
        public int Sum(int n) { var a = new int[n]; var b = new[] { 1, 2 }; a[0] = b[1]; var j = new[] { a, b }; return j[1][0]; }
        public Access Both() { return Access.Read | Access.Write; }
    }
    public class Button { public event EventHandler Clicked; }
    public class Listener { public void Listen(Button b) { b.Clicked += OnClicked; } void OnClicked(object s, EventArgs e) {} }
    [Serializable] public class Settings { public int Width; public string Name; }
    public class Native { [DllImport(""native"")] public static extern int Beep(int times); }
    public interface IRunner { void Run(int times); }
    public class RunnerBase { public void Run(int times) {} }
    public class Runner : RunnerBase, IRunner {}
}").Run();
            // Errors is checked first, so a failed conversion reports its text before any file is
            // read.
            Assert.Equal("", c.Errors);
            Assert.Equal(0, c.ExitCode);
            // An enum becomes a final class extending Enum, with a static ValueOf that makes an
            // instance from an int.
            Assert.Contains("public final class Color extends Enum {", c.Read("Sample/Color.as"));
            Assert.Contains("public static function ValueOf($value: int): Color {", c.Read("Sample/Color.as"));
            var arrays = c.Read("Sample/Arrays.as");
            Assert.Contains("CLIArrayFactory.NewArrayOfPrimitive(", arrays);
            Assert.Contains("CLIArrayFactory.NewArrayWithElements(", arrays);
            // A jagged array's elements are arrays, of the runtime's array class.
            Assert.Contains("CLIArrayFactory.NewArrayWithElements(CLIObjectArray.$Type, ", arrays);
            Assert.Contains("return Access.ValueOf(Access.Read.value | Access.Write.value);", arrays);
            // Subscribing with += becomes a call to the add accessor, named by the declaring type,
            // the event and the handler's type.
            Assert.Contains("b.Button_add_Clicked_EventHandler(", c.Read("Sample/Listener.as"));
            Assert.Contains("public static function $DefaultValue(): Settings {", c.Read("Sample/Settings.as"));
            Assert.Contains("UnityNative.", c.Read("Sample/Native.as"));
            // The expected text includes the tab indentation of the written file; RunnerBase's
            // method is reached through super.
            Assert.Contains("public function IRunner_Run_Int32(times: int): void {\n\t\t\tsuper.RunnerBase_Run_Int32(times);", c.Read("Sample/Runner.as"));
            Assert.Contains("public static function get $Type(): Type {", c.Read("Sample/Runner.as"));
        }

        [Fact]
        public void ClassAndFieldNamesFollowActionScriptRules()
        {
            // --classindex also writes SampleClassIndex.as, a file of imports for the converted
            // classes.
            var c = new Conversion(@"
namespace Ns {
    public class Outer { public class Inner {} }
    public class Box<T> { public T Value; }
    public sealed class Sealed { public int Count; public int Object; public int Sum() { return Count + Object; } }
}").Run("--classindex");
            Assert.Equal(0, c.ExitCode);
            // A nested class is written to its own file, named by joining outer and inner names
            // with an underscore.
            Assert.True(c.Exists("Ns/Outer_Inner.as"));
            var index = c.Read("SampleClassIndex.as");
            // A generic type's file and class carry its arity after a dollar sign.
            Assert.Contains("import Ns.Box$1;", index);
            Assert.Contains("import Ns.Outer;", index);
            // A field of a sealed class keeps its name unless it would hide an ActionScript class.
            Assert.Contains("return this.Count + this.Sealed$Object$;", c.Read("Ns/Sealed.as"));
            // Count keeps its name, while Object becomes Sealed$Object$ both where it is declared
            // and where it is read.
            Assert.Contains("public var Sealed$Object$: int;", c.Read("Ns/Sealed.as"));
        }
    }
}
