/*
 * Data holders for offline use: a signed per-user, per-device license listing allowed packages and
 * wrapped content keys, plus a package manifest describing each file by path, size, hash and
 * duration. Only the manifest is marked for data-contract serialization.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuameTec.Domain.Entities;

public sealed class OfflineLicense
{
    public string LicenseId { get; set; }
    public string UserId { get; set; }
    public string DeviceId { get; set; }
    public DateTime IssuedAtUtc { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
    public string[] AllowedPackageIds { get; set; }
    /// <summary>
    /// String-to-string map, one wrapped content key per entry.
    /// </summary>
    public Dictionary<string, string> WrappedContentKeys { get; set; }
    public int SchemaVersion { get; set; }
    public int MaxPairedDevices { get; set; }
    public string Signature { get; set; }
}

public sealed class OfflineManifestEntry
{
    public string FileId { get; set; }
    public string Title { get; set; }
    public string RelativePath { get; set; }
    public string Chapter { get; set; }
    /// <summary>
    /// Declared as long, so sizes past the 2 GB limit of int still fit.
    /// </summary>
    public long SizeBytes { get; set; }
    public string Sha256 { get; set; }
    public int DurationSeconds { get; set; }
}

/// <summary>
/// manifest.json of an offline content package; keys are the member names as written.
/// </summary>
[DataContract]
public sealed class OfflineManifest
{
    /// <summary>
    /// Under [DataContract], a member without [DataMember] is left out of serialization, so any new
    /// property needs the attribute too.
    /// </summary>
    [DataMember] public string PackageId { get; set; }
    [DataMember] public string Title { get; set; }
    [DataMember] public int FormatVersion { get; set; }
    [DataMember] public string Board { get; set; }
    [DataMember] public string Medium { get; set; }
    [DataMember] public string Standard { get; set; }
    [DataMember] public string Subject { get; set; }
    [DataMember] public string Chapter { get; set; }
    [DataMember] public DateTime PackagedAtUtc { get; set; }
    [DataMember] public OfflineManifestEntry[] Files { get; set; }
}
