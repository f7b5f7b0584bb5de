/*
 * Serves as the base for text generators. Subclasses write through one IndentedTextWriter held in
 * Writer, and blocks open with a brace and indent, then close by dedenting before the closing
 * brace. Writer may be replaced outright or swapped for the span of an action with WithWriter.
 * Every write and indent helper dereferences it, so it must be set before any output.
 */
using System.Collections.Generic;
using System;
using System.CodeDom.Compiler;
using System.IO;

namespace cil2as
{
    public class CodeGenerator
    {
        IndentedTextWriter _writer;

        protected CodeGenerator()
        {}

        protected CodeGenerator(IndentedTextWriter writer)
        {
            Writer = writer;
        }

        protected CodeGenerator(TextWriter writer)
            : this(new IndentedTextWriter(writer, "\t"))
        {}

        protected IndentedTextWriter Writer
        {
            get { return _writer; }
            set { _writer = value; }
        }

        /// <summary>
        /// Restores the previous writer even if the action throws, so nested redirections unwind in
        /// order.
        /// </summary>
        protected void WithWriter(IndentedTextWriter writer, Action action)
        {
            var old = Writer;
            Writer = writer;
            try
            {
                action();
            }
            finally
            {
                Writer = old;
            }
        }

        protected void WriteParenthesizedCommaSeparatedListOf<T>(IEnumerable<T> items, Action<T> action)
        {
            Write("(");
            WriteCommaSeparatedListOf(items, action);
            Write(")");
        }

        protected void WriteCommaSeparatedListOf<T>(IEnumerable<T> items, Action<T> action)
        {
            WriteSeparatatedListOf(items, action, ", ");
        }

        /// <summary>
        /// Writes the separator only between items. An empty sequence writes nothing, and a, b, c
        /// with ", " gives a, b, c. The sequence is enumerated once, so a lazy query is evaluated
        /// only once.
        /// </summary>
        protected void WriteSeparatatedListOf<T>(IEnumerable<T> items, Action<T> action, string separator)
        {
            var i = items.GetEnumerator();
            if (!i.MoveNext())
                return;
            action(i.Current);
            while (i.MoveNext())
            {
                Write(separator);
                action(i.Current);
            }
        }

        /// <summary>
        /// Dedents before writing the brace, so the closing brace lines up with the line that
        /// opened the block.
        /// </summary>
        protected void EndBlock(bool newLine = true)
        {
            Dedent();
            Write("}");
            WriteBlockSuffix(newLine);
        }

        /// <summary>
        /// Virtual so a subclass can change what follows a closing brace. By default, false leaves
        /// a space for code that continues on the same line.
        /// </summary>
        protected virtual void WriteBlockSuffix(bool newLine)
        {
            if (newLine)
                WriteLine();
            else
                Write(" ");
        }

        protected void Dedent()
        {
            _writer.Indent--;
        }

        protected void BeginBlock()
        {
            WriteLine("{");
            Indent();
        }

        protected void Indent()
        {
            _writer.Indent++;
        }

        protected void WriteLine()
        {
            _writer.WriteLine();
        }

        protected void WriteLine(string line)
        {
            _writer.WriteLine(line);
        }

        protected void WriteLine(string format, params object[] args)
        {
            _writer.WriteLine(format, args);
        }

        protected void Write(string text)
        {
            _writer.Write(text);
        }

        protected void Write(string format, params object[] args)
        {
            _writer.Write(format, args);
        }
    }
}
