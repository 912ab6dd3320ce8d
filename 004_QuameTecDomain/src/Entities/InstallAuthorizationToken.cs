/*
 * Data holder for a signed install authorization: the requesting technician, the end user's mobile
 * number, the deployment and school, the allowed packages, and the token's issue and expiry times.
 */
using System;

namespace QuameTec.Domain.Entities;

public sealed class InstallAuthorizationToken
{
    public string RequestId { get; set; }
    public string TechnicianUserId { get; set; }
    public string EndUserMobileNumber { get; set; }
    public string DeploymentType { get; set; }
    public string SchoolName { get; set; }
    public string[] AllowedPackageIds { get; set; }
    public DateTime IssuedAtUtc { get; set; }
    /// <summary>
    /// This is the token's own expiry timestamp, while ContentValidityDays is a plain day count, so
    /// the two are not derived from each other here.
    /// </summary>
    public DateTime ExpiresAtUtc { get; set; }
    public int ContentValidityDays { get; set; }
    public int SchemaVersion { get; set; }
    public PackageValidityGroup[] PackageValidity { get; set; }
    public string Signature { get; set; }
}

/// <summary>
/// Validity window of a group of packages in an install token of schema 2 or later.
/// </summary>
public sealed class PackageValidityGroup
{
    public string[] PackageIds { get; set; }
    public DateTime StartsAtUtc { get; set; }
    public DateTime EndsAtUtc { get; set; }
}
