using System;
using System.IO;

namespace CipDevice.Interface
{
    public static class FilePathHelper
    {
        private static readonly string OriginalWorkingDirectory = Environment.CurrentDirectory;

        /// <summary>
        /// A relative path taken from the folder the program started in, whatever the current folder is now.
        /// </summary>
        public static string GetPathFromOriginalWorkingDirectory(string fileName)
        {
            return Path.IsPathRooted(fileName) ? fileName : Path.GetFullPath(Path.Combine(OriginalWorkingDirectory, fileName));
        }
    }
}
