/*
 * Result holders for package catalog retrieval and installation completion, each pairing a success
 * flag with error text; catalog items describe a package's title and curriculum placement.
 */
namespace QuameTec.Application.DTOs
{
    public sealed class PackageCatalogItemDto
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

    public sealed class PackageCatalogResultDto
    {
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// An array that nothing here defaults, so it may be null.
        /// </summary>
        public PackageCatalogItemDto[] Items { get; set; }
    }

    public sealed class InstallationCompleteResultDto
    {
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }
        public string InstalledAtUtc { get; set; }
    }
}
