using System.IO;

namespace App.Helpers
{
    public static class DirectoryHelper
    {
        /// <summary>
        /// Creates the folder together with its missing parents.
        /// </summary>
        public static void CreateDirectoryRecursively(string path)
        {
            Directory.CreateDirectory(path);
        }
    }
}
