using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    /// <summary>
    /// Verifies the signed installation-token file (<c>QuameTecInstallToken.json</c>)
    /// the FieldInstall container's PublishInstallationRequest auto-export places at
    /// runtime -- anything short of a verified signature disables the Revise.exe launch,
    /// language, and device/site-code controls rather than warning and continuing.
    /// File-based rather than the generic IPreferencesStore protocol: the token is
    /// written by the container process (External Integration's JavaScript task), not
    /// by this app, so a shared KeyValue table wouldn't be guaranteed to line up.
    /// </summary>
    public interface IInstallAuthorizationValidator
    {
        /// <summary>
        /// The file-path overload serves a normal launch. The byte overload below verifies content
        /// before it is ever written to disk.
        /// </summary>
        InstallTokenLoadResultDto LoadAndVerify(string tokenFilePath);

        /// <summary>
        /// Verifies caller-supplied signed token bytes -- used by Revise.exe's
        /// two-phase ApplyInstallToken flow, which verifies the bridge-staged v3
        /// file BEFORE persisting it via WriteCachedInstallationAsync (never trusts
        /// "already verified at write time" for this file; see QuameTec_V3_FieldinstallToken_Readme.txt).
        /// </summary>
        InstallTokenLoadResultDto LoadAndVerify(byte[] tokenJsonBytes);
    }
}
