namespace App.Helpers
{
    public static class UpdaterConfigPathHelper
    {
        /// <summary>
        /// Null for a blank path; otherwise the path without surrounding spaces and quotes and
        /// without trailing separators.
        /// </summary>
        public static string NormalizeFolderPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            return path.Trim(' ', '"').TrimEnd('\\', '/');
        }
    }
}
