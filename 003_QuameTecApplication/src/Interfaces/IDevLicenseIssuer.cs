using System;
using QuameTec.Domain.Entities;

namespace QuameTec.Application.Interfaces
{
    /// <summary>
    /// DEV-ONLY SIMULATION SEAM -- see OfflineLicenseVerifier's identical notice.
    /// </summary>
    public interface IDevLicenseIssuer
    {
        /// <summary>
        /// The validity span is relative, so the license's window starts when it is issued.
        /// </summary>
        OfflineLicense IssueLicense(string userId, string[] allowedPackageIds, TimeSpan validity);
    }
}
