/*
 * Default builds a new instance on every read, so no two callers share one.
 */
namespace App.Models.Config
{
    public class WorkersConfig
    {
        public static WorkersConfig Default => new WorkersConfig();
    }
}
