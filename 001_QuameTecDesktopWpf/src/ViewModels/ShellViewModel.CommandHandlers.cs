using System;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;

namespace QuameTec.Desktop.Wpf.ViewModels;

/// <summary>
/// Main shell view model binding navigation, synchronization, and local file workflows.
/// </summary>
public sealed partial class ShellViewModel : BaseViewModel
{
    /// <summary>
    /// Evaluates whether the given offline package is signature-verified and no offline scan is running.
    /// </summary>
    private bool CanImportSelectedOfflinePackage(object param)
    {
        var package = param as DetectedOfflinePackageDto;
        // A non-package parameter (null or another type) yields false, so the command stays
        // disabled until a signature-verified package is selected and no scan is running.
        return (package?.IsSignatureVerified ?? false) && !IsOfflineScanBusy;
    }

    /// <summary>
    /// Represents a course book entry with its title, thumbnail, PDF link, standard and medium.
    /// </summary>
    private sealed class EbalbharatiBookRow
    {
        public string BookTitle;
        public string ThumbnailUrl;
        public string PdfUrl;
        /// <summary>
        /// Standard is a plain int, so a row with no value set holds zero.
        /// </summary>
        public int Standard;
        public string MediumCode;
    }

    /// <summary>
    /// Executes the submit installation request async.
    /// </summary>
    public async void SubmitInstallationRequest(object? _)
    {
        // These async void handlers exist so commands can bind to them; an exception from the
        // awaited task is rethrown on the captured UI synchronization context rather than returned
        // to the caller.
        await SubmitInstallationRequestAsync();
    }

    /// <summary>
    /// Executes the retry system time check async.
    /// </summary>
    public async void RetrySystemTimeCheck(object? _)
    {
        await RetrySystemTimeCheckAsync();
    }

    /// <summary>
    /// Hides the duplicate request confirmation and submits the installation request.
    /// </summary>
    public async void ConfirmDuplicateInstallationRequest(object? _)
    {
        // The confirmation is hidden before the core submit is awaited, so it is already gone
        // while the request runs and stays hidden even if the submit fails.
        IsDuplicateRequestConfirmationVisible = false;
        // This calls the core submit directly, skipping the outer submit path, and resumes on the
        // captured context so later property updates run on the UI thread.
        await SubmitInstallationRequestCoreAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Checks the installation request status asynchronously.
    /// </summary>
    public async void CheckInstallationRequestStatus(object? _)
    {
        await CheckInstallationRequestStatusAsync();
    }

    /// <summary>
    /// Executes the fetch installation license async.
    /// </summary>
    public async void FetchInstallationLicense(object? _)
    {
        await FetchInstallationLicenseAsync();
    }

    /// <summary>
    /// Executes the sync license now async.
    /// </summary>
    public async void SyncLicenseNow(object? _)
    {
        await SyncLicenseNowAsync();
    }

    /// <summary>
    /// Executes the sync profile details now from cloud
    /// </summary>
    public async void SyncProfileDetailsNow(object? _)
    {
        await SyncProfileDetailsNowAsync();
    }

    /// <summary>
    /// Executes the choose local content source async.
    /// </summary>
    public async void ChooseLocalContentSource(object? _)
    {
        await ChooseLocalContentSourceAsync();
    }

    /// <summary>
    /// Executes the save lan settings async.
    /// </summary>
    public async void SaveLanSettings(object? _)
    {
        await SaveLanSettingsAsync();
    }

    /// <summary>
    /// Executes the test lan connection async.
    /// </summary>
    public async void TestLanConnection(object? _)
    {
        await TestLanConnectionAsync();
    }

    /// <summary>
    /// Executes the search network async.
    /// </summary>
    public async void SearchNetwork(object? _)
    {
        await SearchNetworkAsync();
    }

    /// <summary>
    /// Executes the manual hierarchy sync async.
    /// </summary>
    public async void TriggerManualHierarchySync(object? _)
    {
        await TriggerManualHierarchySyncAsync();
    }

    /// <summary>
    /// Executes the search for masters async.
    /// </summary>
    public async void SearchForMasters(object? _)
    {
        await SearchForMastersAsync();
    }

    /// <summary>
    /// Executes the apply manual pairing host async.
    /// </summary>
    public async void ApplyManualPairingHost(object? _)
    {
        await ApplyManualPairingHostAsync();
    }

    /// <summary>
    /// Executes the forced logout async.
    /// </summary>
    public async void ForcedLogout(object? _)
    {
        // ConfigureAwait(true) keeps the continuation on the captured UI context, the same as a
        // plain await.
        await ForcedLogoutAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Scans for offline packages and then reloads the offline library.
    /// </summary>
    public async void ScanForOfflinePackages(object? _)
    {
        await ScanForOfflinePackagesAsync();
        // The library reload runs only after the scan task completes, so newly detected packages
        // are visible; if the scan throws, the reload is skipped and the exception escapes this
        // async void method.
        await LoadOfflineLibraryAsync();
    }

    /// <summary>
    /// Executes the import selected offline packages flow.
    /// </summary>
    public async void ImportSelectedOfflinePackages(object? _)
    {
        await ImportSelectedOfflinePackagesAsync();
    }

    /// <summary>
    /// Reloads the offline library.
    /// </summary>
    public async void RefreshOfflineLibrary(object? _)
    {
        await LoadOfflineLibraryAsync();
    }

    /// <summary>
    /// Loads the offline library.
    /// </summary>
    public async void LoadOfflineLibrary(object? _)
    {
        await LoadOfflineLibraryAsync();
    }
}
