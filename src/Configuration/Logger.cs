/*
 * Writes diagnostic messages to the standard error stream. Warnings and errors get a prefix and,
 * when a syntax node is given, the closest source file and line that the SourceLocator finds for
 * it. Notices about ignored definitions are static, need no locator, and name the member's kind.
 */
#region

using System;
using ICSharpCode.NRefactory.CSharp;
using Mono.Cecil;

#endregion

namespace cil2as.Configuration
{
    public class Logger
    {
        private readonly SourceLocator _sourceLocator;

        /// <summary>
        /// The locator is only consulted for node-based warnings and errors; the string-only Error
        /// overload and LogIgnoredDefinition never touch it.
        /// </summary>
        public Logger(SourceLocator sourceLocator)
        {
            _sourceLocator = sourceLocator;
        }

        public static void LogIgnoredDefinition(IMemberDefinition definition, string reason)
        {
            WriteLine("Ignoring {0} '{1}' because {2}.", DefinitionKind(definition), definition, reason);
        }

        public void Warning(AstNode sourceNode, string format, params object[] objects)
        {
            WriteLineWithLocation(sourceNode, "WARNING: " + format, objects);
        }

        public void Error(AstNode sourceNode, string format, params object[] args)
        {
            WriteLineWithLocation(sourceNode, "ERROR: " + format, args);
        }

        public void Error(string format, params object[] args)
        {
            WriteLine("ERROR: " + format, args);
        }

        private void WriteLineWithLocation(AstNode sourceNode, string format, object[] args)
        {
            var sourceLocation = ClosestSourceLocationFor(sourceNode);

            if (sourceLocation != null) WriteLine(format + string.Format(" {0}({1}) ", sourceLocation.FileName, sourceLocation.LineNumber), args);

            else WriteLine(format, args);
        }

        private SourceLocator.SourceLocation ClosestSourceLocationFor(AstNode sourceNode)
        {
            return _sourceLocator.ClosestSourceLocationFor(sourceNode);
        }

        private static void WriteLine(string format, params object[] args)
        {
            Console.Error.WriteLine(format, args);
        }

        /// <summary>
        /// Only methods and fields are told apart; any other member definition, such as a property
        /// or event, is reported as "type".
        /// </summary>
        private static string DefinitionKind(IMemberDefinition definition)
        {
            var method = definition as MethodDefinition;
            if (method != null) return "method";
            var field = definition as FieldDefinition;
            if (field != null) return "field";
            return "type";
        }
    }
}
