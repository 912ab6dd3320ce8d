/*
 * Progress snapshot for a package import, giving the stage, file position, bytes moved and
 * transfer rate.
 */
namespace QuameTec.Application.DTOs
{
    public sealed class UsbImportProgressDto
    {
        public string Stage { get; set; }
        public int CurrentFileIndex { get; set; }
        public int TotalFiles { get; set; }
        public string CurrentFileName { get; set; }
        public long BytesTransferredForPackage { get; set; }
        public long TotalBytesForPackage { get; set; }

        /// <summary>
        /// Byte share of the package as a percentage, e.g. 250 of 1000 bytes gives 25.0; gives zero
        /// when the total is zero or negative, which avoids dividing by zero.
        /// </summary>
        public double PercentComplete
        {
            get
            {
                return TotalBytesForPackage <= 0
                    ? 0
                    : (double)BytesTransferredForPackage / (double)TotalBytesForPackage * 100.0;
            }
        }

        public double TransferRateMbPerSecond { get; set; }
        public string DestinationPath { get; set; }
    }
}
