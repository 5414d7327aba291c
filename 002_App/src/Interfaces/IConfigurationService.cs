/*
 * Gets, saves and loads the UpdaterConfig; AppService reads it through Get.
 */
using App.Models.Config;

namespace App.Interfaces
{
    public interface IConfigurationService
    {
        UpdaterConfig Get();

        void Save(UpdaterConfig config);

        UpdaterConfig Load();
    }
}
