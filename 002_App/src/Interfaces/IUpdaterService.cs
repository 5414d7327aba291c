/*
 * The steps AppService.OnStart runs for the two updaters: kill and delete the old process, load
 * the exe and packages zip through the component client, and install and run. It also creates the
 * folders and reads each updater's installed version.
 */
using Clients.UpdateSystem.Interfaces;

namespace App.Interfaces
{
    public interface IUpdaterService
    {
        void InstallAndRunComponentUpdater();

        void InstallAndRunUpdater();

        void CreateAllNeedFolders();

        void LoadUpdaterExe(IComponentClient componentClient);

        void LoadUpdaterPackagesZip(IComponentClient componentClient);

        void LoadComponentUpdaterExe(IComponentClient componentClient);

        void LoadComponentUpdaterPackagesZip(IComponentClient componentClient);

        void KillAndDeleteComponentUpdaterProcess();

        void KillAndDeleteUpdaterProcess();

        void KillAndDeleteProcess(string processModulePath);

        string GetInstallVersionServiceUpdater();

        string GetInstallVersionComponentUpdater();
    }
}
