/*
 * Declares the update-service operations: version strings, binary downloads for updaters and
 * components, and the organization's update manifest.
 */
using Clients.UpdateSystem.Models;
using RestSharp;

namespace Clients.UpdateSystem.Interfaces;

public interface IComponentClient
{
    string GetUpdaterVersion(string organizationKey);
    byte[] GetComponentUpdaterData(string organizationKey);
    byte[] GetComponentUpdaterPackagesData(string organizationKey);
    byte[] GetServiceUpdaterData(string organizationKey);
    byte[] GetServiceUpdaterPackagesData(string organizationKey);
    /// <summary>
    /// path is a component folder relative to the base URL. GetComponentData fetches
    /// "{version}.zip" under it.
    /// </summary>
    string GetComponentVersion(string path);
    byte[] GetComponentData(string path, string version);
    RestResponse<UpdateManifest> GetUpdateManifest(string organizationKey);
}
