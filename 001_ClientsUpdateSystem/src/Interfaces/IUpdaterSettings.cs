/*
 * Supplies the primary and standby service base URLs, both absolute.
 */
namespace Clients.UpdateSystem.Interfaces
{
    public interface IUpdaterSettings
    {
        string BaseUrl { get; set; }
        string StandbyBaseUrl { get; set; }
    }
}
