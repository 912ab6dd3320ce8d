/*
 * Exercises manifest parsing, the real structure-and-signature check, per-file hash checking and
 * the USB folder scan. Each test works on files written into its own temp folder: the constructor
 * creates it with an empty content subfolder, and Dispose deletes it. No package here is ever
 * validly signed, so the signature tests show only refusals, or, under Mono, that verification is
 * reached. The hash test calls VerifyContentFileHashes directly, with a manifest built in code.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using QuameTec.Domain.Entities;
using QuameTec.Infrastructure.Offline.Security;
using QuameTec.Infrastructure.Offline.UsbImport;
using Xunit;

namespace QuameTec.Tests
{
    /// <summary>ManifestReader, PackageValidator and UsbDetectionService on package folders written by the test.</summary>
    public class OfflinePackageValidationTests : IDisposable
    {
        /// <summary>
        /// Shared manifest with a PackageId, a build time given to seven fractional digits, and one
        /// file entry whose hash does not match any content.
        /// </summary>
        private const string ManifestJson =
            "{ \"PackageId\": \"pkg-1\", \"Title\": \"Physics\", \"FormatVersion\": 2, \"Chapter\": \"Optics\",\n" +
            "  \"PackagedAtUtc\" : \"2026-05-30T15:19:33.5237966Z\",\n" +
            "  \"Files\": [ { \"FileId\": \"f1\", \"RelativePath\": \"content/a.bin\", \"Sha256\": \"00\" } ] }";

        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own folder name
        /// and never sees another test's files.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "qt-pkg-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The validator is built from the real reader and integrity checker, with no stubs.
        /// </summary>
        private readonly PackageValidator _validator = new PackageValidator(new ManifestReader(), new IntegrityValidator());

        public OfflinePackageValidationTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "content"));
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        private string Write(string relativePath, string text)
        {
            var path = Path.Combine(_root, relativePath);
            // Written without a byte-order mark, so the file holds only the text's UTF-8 bytes.
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return path;
        }

        [Fact]
        public void ReadManifestConvertsIsoPackagedAtUtcAndReadsFiles()
        {
            var manifest = new ManifestReader().ReadManifest(Write("manifest.json", ManifestJson));

            Assert.Equal("pkg-1", manifest.PackageId);
            Assert.Equal(2, manifest.FormatVersion);
            // DateTime equality compares ticks. The expected value has 523 ms and no finer ticks,
            // so the test requires the parsed time to be cut to whole milliseconds.
            Assert.Equal(new DateTime(2026, 5, 30, 15, 19, 33, 523, DateTimeKind.Utc), manifest.PackagedAtUtc.ToUniversalTime());
            Assert.Equal("content/a.bin", Assert.Single(manifest.Files).RelativePath);
        }

        [Fact]
        public void ReadManifestRejectsMissingFileAndMissingPackageId()
        {
            var reader = new ManifestReader();
            // The fresh folder has no manifest.json yet.
            Assert.Throws<FileNotFoundException>(() => reader.ReadManifest(Path.Combine(_root, "manifest.json")));
            // Valid JSON that lacks PackageId is refused as invalid data.
            Assert.Throws<InvalidDataException>(() => reader.ReadManifest(Write("manifest.json", "{ \"Title\": \"x\" }")));
        }

        [Fact]
        public void PackageWithoutManifestOrSignatureIsRefused()
        {
            // Run first on the empty package folder.
            var noManifest = _validator.ValidateStructureAndSignature(_root);
            Assert.False(noManifest.IsValid);
            Assert.Contains("manifest.json not found", noManifest.ErrorMessage);

            Write("manifest.json", ManifestJson);
            var unsigned = _validator.ValidateStructureAndSignature(_root);
            Assert.False(unsigned.IsValid);
            Assert.Contains("manifest.sig not found", unsigned.ErrorMessage);
            // A refused package carries no manifest, even though manifest.json could be read.
            Assert.Null(unsigned.Manifest);
        }

        [Fact]
        public void BadSignatureIsRefused()
        {
            Write("manifest.json", ManifestJson);
            // With a manifest.sig present, the check gets past the missing-file refusal to actual
            // verification, which these bytes do not pass.
            File.WriteAllBytes(Path.Combine(_root, "manifest.sig"), new byte[64]);

            // Under Mono, ECDsa.ImportParameters throws NotImplementedException inside
            // OfflineSignature.Verify: there the test can only show the check is reached.
            if (Type.GetType("Mono.Runtime") != null)
            {
                Assert.Throws<NotImplementedException>(() => _validator.ValidateStructureAndSignature(_root));
                return;
            }

            var result = _validator.ValidateStructureAndSignature(_root);
            Assert.False(result.IsValid);
            Assert.Contains("signature verification failed", result.ErrorMessage);
            Assert.Null(result.Manifest);
        }

        [Fact]
        public void ContentHashesCatchChangedMissingAndAbsentEntries()
        {
            Write("content/a.bin", "lesson one");
            // The manifest is built in code, so its hash can be set from the bytes actually on
            // disk.
            var manifest = new OfflineManifest { PackageId = "pkg-1", Files = new[] { new OfflineManifestEntry { FileId = "f1", RelativePath = "content/a.bin" } } };
            using (var stream = File.OpenRead(Path.Combine(_root, "content/a.bin")))
            {
                // Upper case: the comparison ignores case.
                manifest.Files[0].Sha256 = new IntegrityValidator().ComputeSha256Hex(stream).ToUpperInvariant();
            }
            // Unchanged content passes.
            Assert.True(_validator.VerifyContentFileHashes(_root, manifest).IsValid);

            // Rewriting the file changes its hash, which no longer matches the stored value.
            Write("content/a.bin", "lesson one, altered");
            var changed = _validator.VerifyContentFileHashes(_root, manifest);
            Assert.False(changed.IsValid);
            Assert.Contains("'f1' failed integrity verification", changed.ErrorMessage);

            File.Delete(Path.Combine(_root, "content/a.bin"));
            // A deleted file is reported, by its FileId, as missing rather than as a hash failure.
            Assert.Contains("'f1' listed in the manifest is missing", _validator.VerifyContentFileHashes(_root, manifest).ErrorMessage);

            manifest.Files = new OfflineManifestEntry[0];
            // A manifest that lists no files is treated as invalid in its own right.
            Assert.False(_validator.VerifyContentFileHashes(_root, manifest).IsValid);
        }

        [Fact]
        public async Task UsbScanFindsThePackageFolderAndRefusesItUnsigned()
        {
            // A drive's QuameTecOffline folder (with manifest.json) two levels down; one without a manifest is no package.
            var package = Path.Combine(_root, "usb", "E", "QuameTecOffline");
            Directory.CreateDirectory(package);
            File.WriteAllText(Path.Combine(package, "manifest.json"), ManifestJson);
            Directory.CreateDirectory(Path.Combine(_root, "usb", "F", "QuameTecOffline"));

            // Assert.Single requires that F's folder, which has no manifest.json, is not returned
            // as a package.
            var found = Assert.Single(await new UsbDetectionService(_validator).InspectFolderAsync(Path.Combine(_root, "usb")));
            Assert.Equal(package, found.RootPath);
            // Detection still returns the unsigned folder, marked as neither signature-verified
            // nor manifest-readable, and carrying the validator's refusal text.
            Assert.False(found.IsSignatureVerified);
            Assert.False(found.IsManifestReadable);
            Assert.Contains("manifest.sig not found", found.StatusMessage);
        }
    }
}
