namespace QuameTec.Application.DTOs
{
    public class LicenseSyncResultDto
    {
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }

        public string Status { get; set; }

        public string RevokedAtUtc { get; set; }

        public string RevocationReason { get; set; }

        public string ServerTimeUtc { get; set; }

        /// <summary>
        /// Defaults to true, so a response without deviceMatches does not read as a device
        /// mismatch.
        /// </summary>
        public bool DeviceMatches { get; set; } = true;

        /// <summary>
        /// Defaults to false when the server omits isBound or sends a non-boolean value.
        /// </summary>
        public bool IsBound { get; set; } = false;

        /// <summary>
        /// Days to wait before the next sync check; 0 when the server sent none.
        /// </summary>
        public int SyncIntervalDays { get; set; } = 0;
    }
}
