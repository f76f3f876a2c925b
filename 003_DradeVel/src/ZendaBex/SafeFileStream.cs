using System;
using System.IO;

namespace ZendaBex
{
    /// <summary>
    /// File helpers for the temporary copies of gateway files.
    /// </summary>
    public class SafeFileStream
    {
        /// <summary>
        /// Creates a new, empty file with a unique name in the temp folder and returns its path.
        /// The caller deletes it after use.
        /// </summary>
        /// <param name="prefix">Start of the file name</param>
        public static string GetTempFile(string prefix)
        {
            string path = Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N") + ".tmp");
            using (new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
            }
            return path;
        }
    }
}
