/*
 * Parses the manifest JSON file at the given path into an OfflineManifest.
 */
using QuameTec.Domain.Entities;

namespace QuameTec.Application.Interfaces
{
    public interface IManifestReader
    {
        OfflineManifest ReadManifest(string manifestJsonPath);
    }
}
