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
public class Own : I { public void M() {} public int P { get { return 2; } } }";

        private static readonly ModuleDefinition Module = ModuleDefinition.ReadModule(new Conversion(Source).Assembly);
        private static readonly PrimitiveTypeBuilder Types = new PrimitiveTypeBuilder(new FilteredDefinitionProvider(AnyMemberDefinitionFilter.Default, new[] {Module}));
        private static readonly TypeInference Inference = new TypeInference(Types);

        private static TypeDefinition Type(string name)
        {
            return Module.GetType(name);
        }

        private static Expression Variable(string name, TypeReference type)
        {
            return new IdentifierExpression(name).WithAnnotation(new ILVariable {Name = name, Type = type});
        }

        private static Expression NewArray(TypeReference elementType, params Expression[] lengths)
        {
            var array = new ArrayCreateExpression {Type = ActionScriptAstNodeBuilder.AstTypeFor(elementType)};
            array.Arguments.AddRange(lengths);
            return array.WithTypeInformation(new ArrayType(elementType));
        }

        private static string Lines(BlockStatement block)
        {
            return string.Join("\n", block.Statements.Select(Text));
        }

        private static string Text(AstNode node)
        {
            return node.ToString().Trim().Replace(" (", "(").Replace(" [", "[");
        }

        [Fact]
        public void EnumOperandsAreFoundThroughVariableFieldLiteralAndParenthesesAnnotations()
        {
            var e = Type("E");
            var b = new TypeReferenceExpression(ActionScriptAstNodeBuilder.AstTypeFor(e)).Member("B").WithAnnotation(e.Fields.Single(f => f.Name == "B"));
            var block = new BlockStatement
            {
                new CastExpression(Types.Int(), Variable("e", e)),
                new CastExpression(Types.Int(), new ParenthesizedExpression(Variable("e", e))),
                new CastExpression(ActionScriptAstNodeBuilder.AstTypeFor(e), new PrimitiveExpression(1)),
                new BinaryOperatorExpression(Variable("e", e), BinaryOperatorType.BitwiseOr, b),
                new BinaryOperatorExpression(new PrimitiveExpression("e: "), BinaryOperatorType.Add, Variable("e", e)),
                new CastExpression(Types.Int(), new IdentifierExpression("unknown"))
            };
            new EraseEnums(Types, Inference).Run(block);
            Assert.Equal(string.Join("\n",
                "e.value;",
                "(e).value;",
                "E.ValueOf(1);",
                "E.ValueOf(e.value | E.B.value);",
                "\"e: \" + e;",
                "(int)unknown;"), Lines(block));
        }

        [Fact]
        public void ArraysAreBuiltByElementKindWithTheElementDefaultValue()
        {
            var system = Types.TypeSystem;
            var n = Variable("n", system.Int32);
            var block = new BlockStatement
            {
                NewArray(system.Int32, n.Clone()),
                NewArray(system.Boolean, n.Clone()),
                NewArray(system.Double, n.Clone()),
                NewArray(system.Byte, n.Clone()),
                NewArray(Type("S"), n.Clone()),
                NewArray(system.String, n.Clone()),
                new AssignmentExpression(new IndexerExpression(Variable("a", new ArrayType(system.Int32)), n.Clone()), new PrimitiveExpression(1)),
                new IndexerExpression(Variable("a", new ArrayType(system.Int32)), n.Clone())
            };
            new EraseArrays(Inference, Types).Run(block);
            Assert.Equal(string.Join("\n",
                "CLIArrayFactory.NewArrayOfPrimitive(typeof(int), 0, n);",
                "CLIArrayFactory.NewArrayOfPrimitive(typeof(bool), false, n);",
                "CLIArrayFactory.NewArrayOfPrimitive(typeof(double), 0, n);",
                "CLIArrayFactory.NewByteArrayWithLength(n);",
                "CLIArrayFactory.NewArrayOfValueType(typeof(S), n);",
                "CLIArrayFactory.NewArrayWithLength(typeof(string), n);",
                "a.elements[n] = 1;",
                "(int)a.elements[n];"), Lines(block));
        }

        [Fact]
        public void ErrorsInErrorLoggingTransformsCarryTheirNode()
        {
            var refused = new ArrayCreateExpression {Type = Types.Int(), Arguments = {new PrimitiveExpression(2), new PrimitiveExpression(2)}, Initializer = new ArrayInitializerExpression(new PrimitiveExpression(1))}
                .WithTypeInformation(new ArrayType(Types.TypeSystem.Int32, 2));
            var notSupported = Assert.Throws<InvalidNodeException>(() => new EraseArrays(Inference, Types).Run(new BlockStatement {refused}));
            Assert.Same(refused, notSupported.SourceNode);
            Assert.StartsWith("Not supported: new int[2, 2]", notSupported.Message);

            // An array creation the decompiler left untyped fails inside EraseArrays with a plain
            // exception, which comes out wrapped with the node being visited.
            var untyped = new ArrayCreateExpression {Type = Types.Int(), Arguments = {new PrimitiveExpression(2)}};
            var failure = Assert.Throws<ConversionException>(() => new EraseArrays(Inference, Types).Run(new BlockStatement {untyped}));
            Assert.Same(untyped, failure.SourceNode);
            Assert.NotNull(failure.InnerException);
        }

        [Fact]
        public void InterfaceMethodsImplementedExplicitlyOrByABaseClassGetForwarders()
        {
            string Forwarders(string typeName)
            {
                var declaration = new TypeDeclaration {Name = typeName}.WithAnnotation(Type(typeName));
                new IntroduceMissingInterfaceImplementations().Run(declaration);
                return string.Join(", ", declaration.Members.OfType<MethodDeclaration>().Select(m => m.Name + ":" + Text(m.Body.Statements.Single())));
            }

            Assert.Equal("M:base.M();, get_P:return this.I.get_P;", Forwarders("Derived"));
            Assert.Equal("", Forwarders("MoreDerived"));
            Assert.Equal("", Forwarders("Own"));
        }
    }
}
