/*
 * Plain data shapes exchanged with FieldInstallApiClient: one request body for submitting an
 * installation, and result objects for its calls. Each result pairs IsSuccess with an ErrorMessage
 * that is set on failure. Server timestamps are kept as the strings received.
 */
using System;
using System.Collections.Generic;

namespace QuameTec.Application.DTOs
{
    /// <summary>
    /// The client sends a null RequestedPackageIds as an empty array. A null MacAddresses makes the
    /// client gather this machine's addresses itself.
    /// </summary>
    public class SubmitInstallationRequestDto
    {
        public string SchoolName { get; set; }
        public string SchoolRegion { get; set; }
        public int TechnicianUserId { get; set; }
        public string EndUserMobileNumber { get; set; }
        public string EndUserFirstName { get; set; }
        public string EndUserSurname { get; set; }
        public string DeploymentType { get; set; }
        public string AppVersion { get; set; }
        public string[] RequestedPackageIds { get; set; }
        public List<string> MacAddresses { get; set; }
    }

    /// <summary>
    /// Shared by the submit and status calls. Submit fills only RequestCode and Status, while the
    /// status call also fills DecidedAtUtc and DecisionNote.
    /// </summary>
    public class InstallationRequestStatusDto
    {
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }
        public string RequestCode { get; set; }
        public string Status { get; set; }
        public string DecidedAtUtc { get; set; }
        public string DecisionNote { get; set; }
    }

    public class FetchLicenseResultDto
    {
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Raw bytes of the license token response body. Null when IsSuccess is false.
        /// </summary>
        public byte[] TokenJsonBytes { get; set; }
    }

    public class InstallationCompleteResultDto
    {
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }
        public string InstalledAtUtc { get; set; }
    }

    /// <summary>
    /// Each property maps to the catalog item key of the same camel-case name, and is null when the
    /// server leaves that key out.
    /// </summary>
    public class PackageCatalogItemDto
    {
        public string PackageId { get; set; }
        public string Title { get; set; }
        public string Board { get; set; }
        public string Medium { get; set; }
        public string Standard { get; set; }
        public string Subject { get; set; }
        public string Chapter { get; set; }
        public string Description { get; set; }
    }

    public class PackageCatalogResultDto
    {
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Starts as an empty array, so a failed result never gives callers a null Items.
        /// </summary>
        public PackageCatalogItemDto[] Items { get; set; } = Array.Empty<PackageCatalogItemDto>();
    }
}
