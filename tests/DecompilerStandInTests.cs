/*
 * Checks the syntax trees built from a small compiled library in three ways. The nodes must carry
 * the Cecil and ILAst annotations the transforms look up, PushNegation must rewrite a negated
 * condition as expected, and EcmaScriptAstBuilder must run only enabled transforms and place
 * global types in the configured package. All tests share one module compiled from Source when the
 * class is first used.
 */
using System.Collections.Generic;
using System.Linq;
using cil2as.Configuration;
using cil2as.Decompiler;
using ICSharpCode.Decompiler.Ast;
using ICSharpCode.Decompiler.Ast.Transforms;
using ICSharpCode.Decompiler.ILAst;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;
using Xunit;

namespace cil2as.Tests
{
    /// <summary>
    /// The decompiler stand-in: the annotations the transforms read, PushNegation's rules, and the
    /// builder's namespaces and disabled transforms.
    /// </summary>
    public class DecompilerStandInTests
    {
        /// <summary>
        /// Each construct here backs one check below: generics, an event, a property, ref and out
        /// parameters, a lambda through a delegate, a catch clause, a nested class with a
        /// two-dimensional array, and a type in the global namespace.
        /// </summary>
        private const string Source = @"
using System;
using System.Collections.Generic;
namespace N {
    public delegate int Op(int a, int b);
    public class C<T> {
        int count; double x;
        public event EventHandler Changed;
        public int Count { get { return count; } set { count = value; } }
        public bool Test(int a, int b, bool c) { return a < b || a == b && !c && x < 1.0; }
        public List<T> Make(T item, ref int n, out string s) {
            var list = new List<T>(); list.Add(item); n++; s = n.ToString();
            Op op = (p, q) => p * q; count += op(n, 2);
            Changed += OnChanged;
            try { throw new InvalidOperationException(""x""); } catch (InvalidOperationException e) { Console.WriteLine(e.Message); }
            return list;
        }
        void OnChanged(object sender, EventArgs e) {}
        public class Inner { public int[,] Grid = new int[2, 3]; }
    }
}
public class Global { public int N; }";

        /// <summary>
        /// Static, so mcs runs once for the whole class rather than once per test.
        /// </summary>
        private static readonly ModuleDefinition Module = Read(new Conversion(Source).Assembly);

        private static ModuleDefinition Read(string assembly)
        {
            var resolver = new DefaultAssemblyResolver();
            // The resolver needs the base class library folder so that references to mscorlib
            // types resolve.
            resolver.AddSearchDirectory(Conversion.BaseClassLibraries);
            return ModuleDefinition.ReadModule(assembly, new ReaderParameters { AssemblyResolver = resolver });
        }

        [Fact]
        public void AnnotatesWhatTheTransformsRead()
        {
            var tree = TypeDecompiler.Decompile(Module.GetType("N.C`1"));
            var nodes = tree.Descendants.ToList();
            var text = tree.ToString();
            // The catch variable e is printed as ex, so the text is checked for the printed name.
            foreach (var part in new[] { "class Inner", "event EventHandler Changed", "int Count", "ref int n, out string s", "(int p, int q) => p * q", "catch (InvalidOperationException ex)", "new int[2, 3]" })
                Assert.Contains(part, text);

            // Type names that form a namespace's name or sit in generic constraints are exempt;
            // every other written type must carry a TypeReference.
            Assert.All(nodes.OfType<AstType>().Where(t => !t.Ancestors.Any(a => a is NamespaceDeclaration && t.Role == NamespaceDeclaration.NamespaceNameRole || a is Constraint)),
                       t => Assert.NotNull(t.Annotation<TypeReference>()));
            Assert.All(nodes.Where(n => n is InvocationExpression || n is ObjectCreateExpression), n => Assert.NotNull(n.Annotation<MethodReference>()));
            Assert.All(nodes.OfType<EntityDeclaration>(), n => Assert.NotNull(n.Annotation<IMemberDefinition>()));
            Assert.All(nodes.OfType<ParameterDeclaration>(), n => Assert.NotNull(n.Annotation<ParameterDefinition>()));
            Assert.All(nodes.OfType<IdentifierExpression>(), n => Assert.NotNull(n.Annotation<ILVariable>()));
            Assert.All(nodes.OfType<ExpressionStatement>(), n => Assert.NotNull(n.Annotation<List<ILRange>>()));
            // The type declaration's TypeReference annotation is the TypeDefinition itself, not a
            // separate reference.
            Assert.Equal("TypeDefinition", tree.Descendants.OfType<TypeDeclaration>().First().Annotation<TypeReference>().GetType().Name);

            var n = nodes.OfType<IdentifierExpression>().First(i => i.Identifier == "n").Annotation<ILVariable>();
            // The ILVariable for n links back to the ref parameter of the same name.
            Assert.Equal("n", n.OriginalParameter.Name);
            Assert.Equal("System.Int32", nodes.OfType<BinaryOperatorExpression>().First(b => b.ToString() == "p * q").Annotation<TypeInformation>().InferredType.FullName);
            // Changed += OnChanged appears as an assignment whose left side carries both the
            // add_Changed accessor and the event.
            var add = (MemberReferenceExpression)nodes.OfType<AssignmentExpression>().First(a => a.Left.ToString() == "this.Changed").Left;
            Assert.Equal("add_Changed", add.Annotation<MethodDefinition>().Name);
            Assert.NotNull(add.Annotation<EventDefinition>());
            Assert.Equal("count", nodes.OfType<MemberReferenceExpression>().First(m => m.MemberName == "count").Annotation<FieldReference>().Name);
            // The call's declaring type is the instance List`1<T>, not the open List`1 definition.
            Assert.Equal("System.Collections.Generic.List`1<T>", nodes.OfType<InvocationExpression>().First(i => i.ToString().StartsWith("list.Add")).Annotation<MethodReference>().DeclaringType.FullName);
        }

        [Fact]
        public void PushNegationPushesIntoComparisonsAndThroughLogicalOperators()
        {
            // a < b || a == b && !c && x < 1.0, negated as a whole: the integer comparisons flip,
            // !!c becomes c, and the double comparison keeps its "!" (NaN).
            var tree = TypeDecompiler.Decompile(Module.GetType("N.C`1"));
            var returned = tree.Descendants.OfType<MethodDeclaration>().First(m => m.Name == "Test").Body.Statements.OfType<ReturnStatement>().Single();
            var expression = returned.Expression;
            // The expression is cloned because it is still attached to the return statement when
            // the wrapping node is built.
            expression.ReplaceWith(new UnaryOperatorExpression(UnaryOperatorType.Not, new ParenthesizedExpression(expression.Clone())));

            // Traced: !(a < b || X) becomes a >= b && !X, and !(a == b && !c && x < 1.0) becomes a
            // != b || c || !(x < 1.0).
            new PushNegation().Run(tree);
            // Parentheses are reinserted so the printed text shows the || group inside the &&.
            returned.AcceptVisitor(new InsertParenthesesVisitor());

            Assert.Equal("return a >= b && (a != b || c || !(this.x < 1.0));", returned.ToString().Trim());
        }

        [Fact]
        public void BuilderSkipsDisabledTransformsAndPutsGlobalTypesInTheirPackage()
        {
            // Only the transform named Disabled is turned off, and global-namespace types go to
            // the package named global.
            var builder = new EcmaScriptAstBuilder(new Pipeline(), new DisabledTransforms("Disabled"), new PackageNameProvider(new GlobalPackage("global")), new FilteredDefinitionProvider(AnyMemberDefinitionFilter.Default, new[] {Module}));

            var tree = builder.AstFor(Module.GetType("Global"));

            var declaration = tree.Descendants.OfType<TypeDeclaration>().Single();
            Assert.Equal("global", ((NamespaceDeclaration)declaration.Parent).Name);
            // A single underscore shows that Rename ran and that Disabled, which would add a
            // second one, did not.
            Assert.Equal("N_", tree.Descendants.OfType<FieldDeclaration>().Single().Variables.Single().Name);
        }

        /// <summary>
        /// Supplies both transforms in this order; the builder decides which of them run.
        /// </summary>
        private class Pipeline : ITransformationPipelineProvider
        {
            public IAstTransform[] ActivateTransformationPipeline()
            {
                return new IAstTransform[] { new Rename(), new Disabled() };
            }
        }

        private class Rename : DepthFirstAstVisitor<object, object>, IAstTransform
        {
            public void Run(AstNode node)
            {
                node.AcceptVisitor(this, null);
            }

            public override object VisitVariableInitializer(VariableInitializer variable, object data)
            {
                // Appends to every declared variable name, fields included, so each run leaves one
                // more underscore.
                variable.Name += "_";
                return null;
            }
        }

        /// <summary>
        /// Behaves exactly like Rename and differs only by its name, which is the one given to
        /// DisabledTransforms.
        /// </summary>
        private class Disabled : Rename
        {
        }
    }
}
