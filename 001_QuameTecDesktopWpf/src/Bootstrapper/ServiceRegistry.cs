/*
 * Builds the application's whole service graph by hand and hands it to the shell view model,
 * reading endpoint paths and other settings from the app config with built-in defaults.
 * CreateShellViewModel creates one HttpClient shared by the online API clients, file-backed stores
 * under the per-user local app data folder, the offline content, license, LAN and pairing
 * services, and a second HttpClient for field-install and license-sync calls. Several instances
 * are shared between consumers, so each is created once and passed to all that need it, and
 * construction order follows those dependencies. The Read helpers turn missing, blank or
 * unparsable settings into their fallback values.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net.Http;
using QuameTec.Application.Configuration;
using QuameTec.Application.Interfaces;
using QuameTec.Application.Services;
using QuameTec.Desktop.Wpf.ViewModels;
using QuameTec.Infrastructure.Api;
using QuameTec.Infrastructure.Network;
using QuameTec.Infrastructure.Offline.Cleanup;
using QuameTec.Infrastructure.Offline.Dev;
using QuameTec.Infrastructure.Offline.FieldInstall;
using QuameTec.Infrastructure.Offline.License;
using QuameTec.Infrastructure.Offline.Lan;
using QuameTec.Infrastructure.Offline.Pairing;
using QuameTec.Infrastructure.Offline.Providers;
using QuameTec.Infrastructure.Offline.Security;
using QuameTec.Infrastructure.Offline.Storage;
using QuameTec.Infrastructure.Offline.Usage;
using QuameTec.Infrastructure.Offline.UsbImport;
using QuameTec.Infrastructure.Persistence;
using QuameTec.Infrastructure.Session;

namespace QuameTec.Desktop.Wpf.Bootstrapper;

/// <summary>
/// Holds no state, so every call to CreateShellViewModel builds a fresh, independent graph,
/// including new HttpClient instances.
/// </summary>
public sealed class ServiceRegistry
{
    /// <summary>
    /// Resolves a filename (e.g. "session.json") to a path under %LOCALAPPDATA%\QuameTec\App_Data,
    /// so state writes don't target the install folder (C:\Program Files\...), which a standard
    /// user account may not be allowed to write to.
    /// </summary>
    private static string WritableAppDataPath(string relativeFileName)
    {
        // The folder segment used below is "QuameTec", not the name given in the summary above.
        var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Example: "session.json" becomes <local app data>\QuameTec\App_Data\session.json. This
        // method only builds the path and does not create the folder.
        return Path.Combine(baseDir, "QuameTec", "App_Data", relativeFileName);
    }

    /// <summary>
    /// Each service is built after everything its constructor takes, so any reordering must keep
    /// those dependencies ahead of their users.
    /// </summary>
    public ShellViewModel CreateShellViewModel()
    {
        var apiConfiguration = ReadApiConfiguration();
        // App.UseManagedTlsBridge picks the handler type here, and the field-install client below
        // repeats the same choice for its own handler.
        HttpMessageHandler handler = App.UseManagedTlsBridge
            ? new ManagedTlsHttpHandler()
            : new HttpClientHandler
            {
                CheckCertificateRevocationList = false
            };
        // Every online API client below shares this client and passes relative endpoint paths that
        // resolve against BaseAddress, so the base URL needs a trailing slash or its last segment
        // is dropped. A non-absolute active base URL makes the Uri constructor throw here.
        var httpClient = new HttpClient(handler)
        {
            BaseAddress = new Uri(apiConfiguration.ActiveBaseUrl, UriKind.Absolute),
            Timeout = apiConfiguration.Timeout
        };

        // Only the file name of the configured SessionFilePath is kept. The default
        // App_Data\session.json becomes session.json under the writable folder, so any directory
        // given in the setting is ignored.
        var writableSessionFilePath = WritableAppDataPath(Path.GetFileName(apiConfiguration.SessionFilePath));
        // Most API clients below receive this session store, and so does the shell view model. The
        // auth and general clients are built without it.
        var sessionStore = new FileUserSessionStore(writableSessionFilePath);
        var offlineCredentialStore = new FileOfflineCredentialStore(WritableAppDataPath("offline-session.json"));
        var settingsService = new LocalSettingsService(WritableAppDataPath("app-preferences.json"));
        // Each ReadSetting call lets the app config override one endpoint path by key, and a
        // missing or blank key keeps the default written here. The arguments are all strings, so
        // swapping two of them still compiles; their order must match the constructor's parameter
        // order.
        var authApiClient = new AuthApiClient(
            httpClient,
            ReadSetting("LoginOtpEndpoint", "auth/login"),
            ReadSetting("VerifyLoginOtpEndpoint", "auth/login/verify-otp"),
            ReadSetting("SignupOtpEndpoint", "auth/phone/send-otp"),
            ReadSetting("VerifySignupOtpEndpoint", "auth/phone/verify-otp"),
            ReadSetting("CompleteSignupEndpoint", "student/upstudents"),
            ReadSetting("UserTypesEndpoint", "auth/user-types"),
            ReadSetting("BoardsEndpoint", "auth/getallboards"),
            ReadSetting("MediumsEndpoint", "auth/getmediums"),
            ReadSetting("StandardsEndpoint", "auth/getstandards"),
            ReadSetting("DevicesEndpoint", "devices"));
        IDashboardApiClient dashboardApiClient = new DashboardApiClient(
            httpClient,
            sessionStore,
            ReadSetting("StudentProfileEndpoint", "student/profile"),
            ReadSetting("ProfilesEndpoint", "student/list"),
            ReadSetting("StudentStatsEndpoint", "student/student-stats-dashboard"),
            ReadSetting("CompletedCountEndpoint", "student/completed-count"),
            ReadSetting("SubjectGradesEndpoint", "progress/subject-video-progress"),
            ReadSetting("MonthlyGradesEndpoint", "reports/monthly-grades"),
            ReadSetting("SubscriptionEndpoint", "payment/subscription"),
            ReadSetting("ClassChangeEndpoint", "ai/class-change/request"),
            ReadSetting("SwitchProfileEndpoint", "student/create-session"),
            ReadSetting("FaqsEndpoint", "general/faqs"),
            ReadSetting("FreeTrialDaysEndpoint", "student/free-trial-days"),
            ReadSetting("MonthlyActivityEndpoint", "progress/monthly-activity"));
        // The legacy chapters fallback comes from ReadApiConfiguration, which reads the same key,
        // so both reads give the same value.
        IContentApiClient contentApiClient = new ContentApiClient(
            httpClient,
            sessionStore,
            ReadSetting("SubjectsEndpoint", "student/subjects"),
            ReadSetting("ChaptersEndpoint", "student/chapters"),
            ReadSetting("LegacyChaptersEndpoint", apiConfiguration.LegacyChaptersEndpoint),
            ReadSetting("LessonEndpoint", "student/getlesson"),
            ReadSetting("VideoProgressEndpoint", "student/progress/update"),
            ReadSetting("BookmarkEndpoint", "student/bookmark"));
        IAiQuizApiClient aiQuizApiClient = new AiQuizApiClient(
            httpClient,
            sessionStore,
            ReadSetting("AiQuizSubjectsEndpoint", "ai/get-ai-subject"),
            ReadSetting("AiQuizChaptersEndpoint", "ai/get-ai-Chapters"),
            ReadSetting("AiQuizTopicsEndpoint", "ai/get-ai-Topics"),
            ReadSetting("AiQuizStartEndpoint", "ai/start"),
            ReadSetting("AiQuizSubmitEndpoint", "ai/submit"));
        IExamPaperApiClient examPaperApiClient = new ExamPaperApiClient(
            httpClient,
            sessionStore,
            ReadSetting("ExamPapersEndpoint", "exampaper/exam-papers"),
            ReadSetting("ExamPaperViewCountEndpoint", "exampaper/updateViewCount"));
        IChapterTestApiClient chapterTestApiClient = new ChapterTestApiClient(
            httpClient,
            sessionStore,
            ReadSetting("TestsByChapterEndpoint", "student/tests/by-chapter"),
            ReadSetting("TestDetailsEndpoint", "test/test-details"),
            ReadSetting("StartTestEndpoint", "test/start-test"),
            ReadSetting("SubmitTestAnswerEndpoint", "test/submit-individual-answer"),
            ReadSetting("CompleteTestEndpoint", "test/attempt/update-status"),
            ReadSetting("TestResultEndpoint", "test/attempt/details"));
        IRelearnApiClient relearnApiClient = new RelearnApiClient(
            httpClient,
            sessionStore,
            ReadSetting("RelearnSubjectMistakesEndpoint", "relearn/subject-mistakes"));
        IBookmarkApiClient bookmarkApiClient = new BookmarkApiClient(
            httpClient,
            sessionStore,
            ReadSetting("BookmarksEndpoint", "student/bookmarks"));
        ISubscriptionPlansApiClient subscriptionPlansApiClient = new SubscriptionPlansApiClient(
            httpClient,
            sessionStore,
            ReadSetting("SubscriptionPlansEndpoint", "student/subscription/plans"));
        IGeneralApiClient generalApiClient = new GeneralApiClient(
            httpClient,
            ReadSetting("BusinessSettingsEndpoint", "general/business-settings"));
        ILibraryApiClient libraryApiClient = new LibraryApiClient(
            httpClient,
            sessionStore,
            ReadSetting("LibraryBooksEndpoint", "library/books"));
        // Built with no dependencies and passed to the shell view model alongside the API clients.
        ISubscriptionAccessService subscriptionAccessService = new SubscriptionAccessService();

        IManifestReader manifestReader = new ManifestReader();
        // This one integrity validator is shared by the package validator, USB import, the
        // encryption service and the key manager.
        IIntegrityValidator integrityValidator = new IntegrityValidator();
        // The package validator is in turn shared by USB detection, USB import and the LAN content
        // provider.
        IPackageValidator packageValidator = new PackageValidator(manifestReader, integrityValidator);
        IUsbDetectionService usbDetectionService = new UsbDetectionService(packageValidator);
        IOfflineCatalogRepository offlineCatalogRepository = new OfflineCatalogRepository();
        // EnsureCreated runs right after construction, before the repository is handed to the
        // import, content, cleanup and usage services.
        offlineCatalogRepository.EnsureCreated();
        IUsbImportService usbImportService = new UsbImportService(packageValidator, integrityValidator, offlineCatalogRepository);
        IEncryptionService encryptionService = new EncryptionService(integrityValidator);
        // This key store instance is shared by the offline content manager and by the local, LAN
        // and paired LAN content providers.
        IDevContentKeyStore devContentKeyStore = new DevContentKeyStore();
        IOfflineContentManager offlineContentManager = new OfflineContentManager(offlineCatalogRepository, devContentKeyStore);
        // The key manager feeds both the license manager and the dev license issuer, and the
        // license manager then goes to license sync and master hosting.
        IKeyManager keyManager = new KeyManager(integrityValidator);
        ILicenseManager licenseManager = new LicenseManager(keyManager);
        IDevLicenseIssuer devLicenseIssuer = new DevLicenseIssuer(keyManager);
        IOfflineIdentitySigner devIdentitySigner = new DevIdentitySigner();
        IOfflineStorageLocationService offlineStorageLocationService = new OfflineStorageLocationService();
        IInstallAuthorizationValidator installAuthorizationValidator = new InstallAuthorizationValidator();
        IOfflineContentCleanupService offlineContentCleanupService = new OfflineContentCleanupService(offlineCatalogRepository);

        // Field-install API (background worker) config, read the same way as every other endpoint above.
        HttpMessageHandler fieldInstallHandler = App.UseManagedTlsBridge
            ? new ManagedTlsHttpHandler()
            : new HttpClientHandler
            {
                CheckCertificateRevocationList = false
            };
        // A second client with no BaseAddress and a fixed 30-second timeout, which
        // RequestTimeoutSeconds does not affect. The field-install client takes its base URL as a
        // separate constructor argument.
        var fieldInstallHttpClient = new HttpClient(fieldInstallHandler) { Timeout = TimeSpan.FromSeconds(30) };
        IFieldInstallApiClient fieldInstallApiClient = new FieldInstallApiClient(
            fieldInstallHttpClient,
            ReadSetting("FieldInstallApiBaseUrl", "http://localhost:4000/api/v1/"),
            ReadSetting("FieldInstallApiKey", string.Empty));

        // License sync reuses the field-install HttpClient, not the main API client.
        ILicenseSyncApiClient licenseSyncApiClient = new LicenseSyncApiClient(fieldInstallHttpClient);
        ILicenseSyncStateStore licenseSyncStateStore = new LicenseSyncStateStore(WritableAppDataPath("license-sync-state.json"));
        // The sync service keeps its state in a JSON file in the writable folder and works through
        // the license manager created above.
        ILicenseSyncService licenseSyncService = new LicenseSyncService(licenseSyncApiClient, licenseSyncStateStore, licenseManager);

        IUsageTrackingService usageTrackingService = new UsageTrackingService(offlineCatalogRepository);
        // Called after the catalog repository's own EnsureCreated, because the tracker is built on
        // that same repository.
        usageTrackingService.EnsureCreated();

        ILanConfigurationService lanConfigurationService = new LanConfigurationService();
        INetworkShareConnector networkShareConnector = new NetworkShareConnector();
        // Three IContentProvider implementations are built here (local, LAN and paired LAN), and
        // the shell receives them as separate arguments.
        IContentProvider localContentProvider = new LocalContentProvider(offlineContentManager, devContentKeyStore);
        IContentProvider lanContentProvider = new LanContentProvider(lanConfigurationService, networkShareConnector, packageValidator, devContentKeyStore);

        ILanDiscoveryService lanDiscoveryService = new LanDiscoveryService();

        // UI-thread marshalling for background events, injected as a delegate so the
        // infrastructure layer has no WPF dependency.
        Action<Action> dispatcherInvoker = action => System.Windows.Application.Current.Dispatcher.Invoke(action);
        // Dispatcher.Invoke is synchronous, so a background thread calling the invoker blocks
        // until the UI thread has run the action. Application.Current is looked up at each call,
        // not when the delegate is created.
        IMasterHostingService masterHostingService = new MasterHostingService(localContentProvider, offlineCredentialStore, licenseManager, licenseSyncService, dispatcherInvoker);
        IPairingDiscoveryService pairingDiscoveryService = new PairingDiscoveryService();
        IPairingConfigurationService pairingConfigurationService = new PairingConfigurationService();
        IContentProvider pairedLanContentProvider = new PairedLanContentProvider(pairingConfigurationService, devContentKeyStore, pairingDiscoveryService);
        // The command listener gets the same invoker, so the actions it passes through also run on
        // the UI thread.
        IPairedClientCommandListener pairedClientCommandListener = new PairedClientCommandListener(dispatcherInvoker);

        // Takes a fixed positional list of services. Internal building blocks such as the manifest
        // reader, validators, key manager, share connector and sync store and client are not
        // passed on. Adding a service means changing this call and the constructor together.
        return new ShellViewModel(
            authApiClient,
            dashboardApiClient,
            contentApiClient,
            aiQuizApiClient,
            examPaperApiClient,
            chapterTestApiClient,
            relearnApiClient,
            sessionStore,
            subscriptionAccessService,
            bookmarkApiClient,
            subscriptionPlansApiClient,
            generalApiClient,
            libraryApiClient,
            offlineCredentialStore,
            usbDetectionService,
            usbImportService,
            offlineContentManager,
            encryptionService,
            devContentKeyStore,
            licenseManager,
            devLicenseIssuer,
            offlineStorageLocationService,
            localContentProvider,
            lanContentProvider,
            lanConfigurationService,
            lanDiscoveryService,
            masterHostingService,
            pairingDiscoveryService,
            pairingConfigurationService,
            pairedLanContentProvider,
            pairedClientCommandListener,
            installAuthorizationValidator,
            offlineContentCleanupService,
            fieldInstallApiClient,
            licenseSyncService,
            settingsService,
            usageTrackingService,
            devIdentitySigner);
    }

    /// <summary>
    /// Gathers the main API settings. The proxy flag comes from App rather than the config file,
    /// and the request timeout accepts only positive integers.
    /// </summary>
    internal static ApiConfiguration ReadApiConfiguration()
    {
        return new ApiConfiguration
        {
            UseCaddyProxy = App.UseCaddyProxy,
            ApiBaseUrl = ReadSetting("ApiBaseUrl", "https://studyapp.example/api/"),
            LocalProxyBaseUrl = ReadSetting("LocalProxyBaseUrl", "http://127.0.0.1:4587/api/"),
            SessionFilePath = ReadSetting("SessionFilePath", @"App_Data\session.json"),
            LegacyChaptersEndpoint = ReadSetting("LegacyChaptersEndpoint", "app_api.php/chapters"),
            TimeoutSeconds = ReadInteger("RequestTimeoutSeconds", ApiConfiguration.DefaultTimeoutSeconds)
        };
    }

    internal static string ReadSetting(string key, string fallback)
    {
        var value = ConfigurationManager.AppSettings[key];
        // AppSettings gives null for a missing key. Null, empty and whitespace-only values all
        // return the fallback, so the config file cannot blank out a default.
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    internal static bool ReadBoolean(string key)
    {
        // Missing or unparsable values give false. bool.TryParse accepts only "true" or "false" in
        // any letter case, so "yes" or "1" also read as false.
        return bool.TryParse(ConfigurationManager.AppSettings[key], out var value) && value;
    }

    private static int ReadInteger(string key, int fallback)
    {
        // Zero, negative, missing and unparsable values all return the fallback. For example, "45"
        // gives 45, while "0" or "abc" gives the fallback.
        return int.TryParse(ConfigurationManager.AppSettings[key], out var value) && value > 0
            ? value
            : fallback;
    }
}
