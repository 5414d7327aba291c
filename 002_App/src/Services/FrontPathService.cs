using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Interfaces;

namespace App.Services
{
    public class FrontPathService : IFrontPathService
    {
        /// <summary>
        /// The first existing iiko Front plugins folder under the Program Files folders, else null.
        /// </summary>
        public string SearchPluginsFolder()
        {
            return new[] { "ProgramFiles", "ProgramFiles(x86)" }
                .Select(Environment.GetEnvironmentVariable)
                .Where(folder => !string.IsNullOrWhiteSpace(folder))
                .Select(folder => Path.Combine(folder, "iiko", "iikoRMS", "Front.Net", "Plugins"))
                .FirstOrDefault(Directory.Exists);
        }

        /// <summary>
        /// Each existing iiko CashServer folder under the user's and the common application data.
        /// </summary>
        public IEnumerable<string> SearchCashServerFolders()
        {
            return new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.CommonApplicationData }
                .Select(folder => Path.Combine(Environment.GetFolderPath(folder), "iiko", "CashServer"))
                .Where(Directory.Exists);
        }
    }
}
