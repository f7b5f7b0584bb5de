using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using ICSharpCode.NRefactory.CSharp;
using Xunit;

namespace cil2as.Tests
{
    public class OutputTests
    {
        static string Print(string csharp)
        {
            var tree = new CSharpParser().Parse(csharp);
            var text = new StringWriter();
            new ActionScriptTypeDeclarationWriter().WriteTo(new IndentedTextWriter(text, "\t"), tree.Descendants.OfType<TypeDeclaration>().First());
            return text.ToString();
        }

        [Fact]
        public void Scratch()
        {
            File.WriteAllText("/tmp/scratch.as", Print(File.ReadAllText("/tmp/scratch.cs")));
        }
    }
}
