using System.IO;

namespace Tornetec.Regfree.Utilities
{
    /// <summary>
    /// Path helper functions.
    /// </summary>
    static class PathHandler
    {
        /// <summary>
        /// Gets the folder of a file relative to a directory.
        /// </summary>
        /// <param name="directory">The directory to start from.</param>
        /// <param name="file">The file.</param>
        /// <returns>The relative folder of the file, empty when it is the directory itself.</returns>
        public static string GetRelativePath(string directory, string file)
        {
            return Path.GetDirectoryName(Path.GetRelativePath(directory, file));
        }
    }
}
