/*
 * Validation outcome for a package: valid flag, error text and the parsed OfflineManifest.
 */
using QuameTec.Domain.Entities;

namespace QuameTec.Application.DTOs
{
    public sealed class PackageValidationResultDto
    {
        public bool IsValid { get; set; }
        public string ErrorMessage { get; set; }
        public OfflineManifest Manifest { get; set; }
    }
}
