using System.IO;

namespace cil2as
{
    /// <summary>
    /// Writes text files and creates any missing parent directories first.
    /// </summary>
    static class FileWriter
    {
        public static void WriteFile(string file, string contents)
        {
            EnsureParentDirectoryExists(file);
            File.WriteAllText(file, contents);
        }

        /// <summary>
        /// Creates the ancestor directories recursively, from the root downward.
        /// </summary>
        static void EnsureDirectoryExists(string directory)
        {
            // A relative path runs out of parents at the empty name, which stands for the current
            // directory.
            if (string.IsNullOrEmpty(directory) || Directory.Exists(directory)) return;
            EnsureParentDirectoryExists(directory);
            Directory.CreateDirectory(directory);
        }

        public static void EnsureParentDirectoryExists(string outputFile)
        {
            var directory = Path.GetDirectoryName(outputFile);
            EnsureDirectoryExists(directory);
        }
    }
}
