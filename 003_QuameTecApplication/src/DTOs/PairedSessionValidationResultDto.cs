/*
 * Result of checking a paired session: valid and revoked flags plus a message.
 */
namespace QuameTec.Application.DTOs
{
    public sealed class PairedSessionValidationResultDto
    {
        public bool IsValid { get; set; }
        public bool IsRevoked { get; set; }
        public string Message { get; set; }
    }
}
