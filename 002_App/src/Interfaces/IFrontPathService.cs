/*
 * Finds the Front plugins folder, or null, and the existing CashServer folders.
 */
using System.Collections.Generic;

namespace App.Interfaces
{
    public interface IFrontPathService
    {
        string SearchPluginsFolder();

        IEnumerable<string> SearchCashServerFolders();
    }
}
