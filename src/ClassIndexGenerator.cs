/*
 * Gathers ActionScript type names through Add and renders them as one class in the unnamed
 * package. The class imports each name and has a static InitializeClasses function that assigns
 * each class to a local variable, so every listed class is referenced. When verbose is true, it
 * traces each name first. ToString builds fresh text on each call and clears Writer afterwards, so
 * Add may still be called between renderings.
 */
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.IO;

namespace cil2as
{
    public class ClassIndexGenerator : CodeGenerator
    {
        private readonly string _className;
        private readonly List<string> _types = new List<string>();
        public ClassIndexGenerator(string className)
        {
            _className = className;
        }
        public void Add(string typeName)
        {
            _types.Add(typeName);
        }
        public override string ToString()
        {
            Writer = new IndentedTextWriter(new StringWriter(), "\t");

            try
            {
                Write("package ");
                BeginBlock();
                Write("public class {0} ", _className);
                {
                    BeginBlock();

                    foreach (var type in _types)
                        WriteLine("import {0};", type);
                    WriteLine();

                    Write("public static function InitializeClasses(verbose:Boolean):int");
                    {
                        BeginBlock();
                        WriteLine("var c:Class;");

                        foreach (var type in _types)
                        {
                            WriteLine("if (verbose) trace('Initializing {0}');", type);
                            WriteLine("c = {0};", type);
                        }
                        // The count is fixed when the text is built. For example, three added
                        // names give return 3;.
                        WriteLine("return {0};", _types.Count);
                        EndBlock();
                    }

                    EndBlock();
                }
                EndBlock();
                return Writer.InnerWriter.ToString();
            }
            finally
            {
                // Reset even when writing throws, so no writer stays attached between calls.
                Writer = null;
            }
        }
    }
}
