/*
 * Installation request payload and the status returned for it. The request names the school,
 * technician, end user, deployment type, requested packages, app version and machine MAC
 * addresses. The status reports the request code, decision time and note.
 */
namespace QuameTec.Application.DTOs
{
    public sealed class SubmitInstallationRequestDto
    {
        public string SchoolName { get; set; }
        public string SchoolRegion { get; set; }
        public string TechnicianUserId { get; set; }
        public string EndUserMobileNumber { get; set; }
        public string EndUserFirstName { get; set; }
        public string EndUserSurname { get; set; }
        public string DeploymentType { get; set; }
        public string[] RequestedPackageIds { get; set; }
        public string AppVersion { get; set; }
        public string[] MacAddresses { get; set; }
    }

    public sealed class InstallationRequestStatusDto
    {
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }
        public string RequestCode { get; set; }
        public string Status { get; set; }
        public string DecidedAtUtc { get; set; }
        public string DecisionNote { get; set; }
    }
}
