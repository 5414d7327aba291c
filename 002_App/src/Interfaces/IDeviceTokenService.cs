/*
 * Gives this device's hash as a string.
 */
namespace App.Interfaces
{
    public interface IDeviceTokenService
    {
        string GetDeviceHash();
    }
}
