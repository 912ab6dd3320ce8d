/*
 * Outcome of fetching a license: success flag, error text and raw token JSON bytes.
 */
namespace QuameTec.Application.DTOs
{
    public sealed class FetchLicenseResultDto
    {
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }
        public byte[] TokenJsonBytes { get; set; }
    }
}
