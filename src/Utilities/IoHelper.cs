using System;
using System.IO;
using System.Text;

namespace Evveto.Formativ.Utilities
{
    /// <summary>
    /// Reads and writes whole text files in a given encoding.
    /// </summary>
    public static class IoHelper
    {
        /// <summary>
        /// Returns the whole text of the file, read in the given encoding.
        /// </summary>
        public static String LoadFromFile(String path, Encoding encoding)
        {
            return File.ReadAllText(path, encoding);
        }

        /// <summary>
        /// Writes the text to the file in the given encoding, replacing the file.
        /// </summary>
        public static void SaveToFile(String data, String path, Encoding encoding)
        {
            File.WriteAllText(path, data, encoding);
        }
    }
}
