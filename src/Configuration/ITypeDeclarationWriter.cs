/*
 * Writes a type declaration to an indented writer; FileExtension names the output file's
 * extension.
 */
using System.CodeDom.Compiler;
using ICSharpCode.NRefactory.CSharp;

namespace cil2as.Configuration
{
	public interface ITypeDeclarationWriter
	{
		string FileExtension { get; }
		void WriteTo(IndentedTextWriter writer, TypeDeclaration declaration);
	}
}
