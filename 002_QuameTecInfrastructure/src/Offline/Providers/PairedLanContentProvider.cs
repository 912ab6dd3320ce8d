/*
 * Supplies offline content from a paired Master device over HTTP. It uses routes under
 * "/quametec/" at the Master's stored address and port. Each operation rereads the pairing
 * configuration and decrypted token. Status, manifest and devkey requests carry the token in the
 * X-Quametec-Pair-Token header, and content streaming passes it to SeekableHttpStream. After a
 * WebException, the optional discovery service can find the Master again by device name; a new
 * address and port are saved and the request is usually retried. Content keys come from the local
 * sidecar store first, then from the Master, and fetched keys are written back to the sidecar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Domain.Enums;
using QuameTec.Infrastructure.Offline.Pairing;

namespace QuameTec.Infrastructure.Offline.Providers
{
    public sealed class PairedLanContentProvider : IContentProvider, IPairedSessionValidator
    {
        /// <summary>
        /// Per-route timeouts in milliseconds. The liveness ping gets the least time; manifest and
        /// key downloads get more because they return bodies.
        /// </summary>
        private const int PingTimeoutMs = 10000;
        private const int StatusTimeoutMs = 15000;

        /// <summary>
        /// Also used as ReadWriteTimeout because the whole manifest body is read in one go.
        /// </summary>
        private const int ManifestTimeoutMs = 60000;

        private const int DevKeyTimeoutMs = 30000;

        private readonly IPairingConfigurationService _pairingConfigurationService;
        private readonly IDevContentKeyStore _devContentKeyStore;
        /// <summary>
        /// May be null, in which case TryRediscoverMaster always returns false and no retry
        /// happens.
        /// </summary>
        private readonly IPairingDiscoveryService _pairingDiscoveryService;

        /// <summary>
        /// This overload leaves discovery off.
        /// </summary>
        public PairedLanContentProvider(
            IPairingConfigurationService pairingConfigurationService,
            IDevContentKeyStore devContentKeyStore)
            : this(pairingConfigurationService, devContentKeyStore, null)
        {
        }

        public PairedLanContentProvider(
            IPairingConfigurationService pairingConfigurationService,
            IDevContentKeyStore devContentKeyStore,
            IPairingDiscoveryService pairingDiscoveryService)
        {
            if (pairingConfigurationService == null) throw new ArgumentNullException("pairingConfigurationService");
            if (devContentKeyStore == null) throw new ArgumentNullException("devContentKeyStore");

            _pairingConfigurationService = pairingConfigurationService;
            _devContentKeyStore = devContentKeyStore;
            _pairingDiscoveryService = pairingDiscoveryService;
        }

        /// <summary>
        /// Returns true only when discovery finds a Master with the stored device name (compared
        /// case-insensitively) at a different IP or port. It then updates config in place and saves
        /// it, so the caller's retry uses the new endpoint. For example, stored address A with
        /// discovery reporting the same name at address B gives true. Discovery that reports
        /// address A again gives false, because retrying the endpoint that just failed would be
        /// pointless.
        /// </summary>
        private bool TryRediscoverMaster(PairingConfigurationDto config)
        {
            if (_pairingDiscoveryService == null || string.IsNullOrWhiteSpace(config.MasterDeviceName))
            {
                return false;
            }

            try
            {
                // Discovery is waited on synchronously, so this call blocks its caller until
                // discovery completes.
                IList<DiscoveredMasterDto> found = _pairingDiscoveryService.DiscoverMastersAsync().GetAwaiter().GetResult();
                if (found == null)
                {
                    return false;
                }

                DiscoveredMasterDto match = System.Linq.Enumerable.FirstOrDefault(found, delegate(DiscoveredMasterDto m)
                {
                    return string.Equals(m.DeviceName, config.MasterDeviceName, StringComparison.OrdinalIgnoreCase);
                });
                if (match == null)
                {
                    return false;
                }
                if (string.Equals(match.IpAddress, config.MasterIpAddress, StringComparison.Ordinal)
                    && match.Port == config.Port)
                {
                    return false;
                }

                config.MasterIpAddress = match.IpAddress;
                config.Port = match.Port;
                // Persisting the new endpoint means later operations start from it instead of
                // rediscovering again.
                _pairingConfigurationService.SaveConfiguration(config, null);
                return true;
            }
            catch (Exception)
            {
                // Any discovery or save failure is treated as no new endpoint.
                return false;
            }
        }

        public ContentSourceMode Mode
        {
            get { return ContentSourceMode.PairedLan; }
        }

        public Task<ContentProviderAvailabilityDto> CheckAvailabilityAsync()
        {
            return Task.Run(new Func<ContentProviderAvailabilityDto>(CheckAvailability));
        }

        private ContentProviderAvailabilityDto CheckAvailability()
        {
            PairingConfigurationDto config = _pairingConfigurationService.GetConfiguration();
            // Both a stored address and a stored token are required; otherwise no request is sent.
            if (string.IsNullOrWhiteSpace(config.MasterIpAddress) || !config.HasStoredToken)
            {
                return Unavailable("Not paired with a Master yet. Open Change Source and connect to a Master.");
            }

            try
            {
                // GetResponse throws WebException on timeouts, connection errors and error status
                // codes. These lead to one rediscovery and retry. Any other exception goes
                // straight to the unreachable message.
                return PingMaster(config);
            }
            catch (WebException)
            {
                if (TryRediscoverMaster(config))
                {
                    try
                    {
                        return PingMaster(config);
                    }
                    catch (WebException)
                    {
                        return UnreachableMasterMessage(config);
                    }
                }
                return UnreachableMasterMessage(config);
            }
            catch (Exception)
            {
                return UnreachableMasterMessage(config);
            }
        }

        private static ContentProviderAvailabilityDto UnreachableMasterMessage(PairingConfigurationDto config)
        {
            // Generic wording is used when no device name is stored.
            string who = string.IsNullOrWhiteSpace(config.MasterDeviceName)
                ? "the classroom computer"
                : config.MasterDeviceName;
            return Unavailable("Can't find '" + who + "' on the network. Make sure it's turned on and connected - we'll keep trying automatically.");
        }

        private static ContentProviderAvailabilityDto PingMaster(PairingConfigurationDto config)
        {
            // The ping carries no token, so success shows only that the Master's endpoint answers,
            // not that this device is still paired.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(BuildUrl(config, "ping", null));
            request.Method = "GET";
            request.Timeout = PingTimeoutMs;

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    return Unavailable("The Master did not respond as expected.");
                }
            }
            return new ContentProviderAvailabilityDto { IsAvailable = true };
        }

        public Task<IList<OfflineContentItemDto>> GetContentAsync()
        {
            return Task.Run(new Func<IList<OfflineContentItemDto>>(FetchManifest));
        }

        public Task<PairedSessionValidationResultDto> ValidateSessionAsync()
        {
            return Task.Run(new Func<PairedSessionValidationResultDto>(ValidateSession));
        }

        /// <summary>
        /// Distinguishes three results. Missing pairing data is invalid and not revoked. A 401 from
        /// the Master is invalid and revoked. Everything else, including an unreachable Master, is
        /// treated as valid, so only an explicit rejection ends the session.
        /// </summary>
        private PairedSessionValidationResultDto ValidateSession()
        {
            PairingConfigurationDto config = _pairingConfigurationService.GetConfiguration();
            string token;
            if (string.IsNullOrWhiteSpace(config.MasterIpAddress) || !_pairingConfigurationService.TryGetDecryptedToken(out token))
            {
                return new PairedSessionValidationResultDto { IsValid = false, IsRevoked = false, Message = "Not paired with a Master." };
            }

            try
            {
                return PingStatus(config, token);
            }
            catch (WebException ex)
            {
                // ex.Response is null for connection failures and timeouts, so only an actual 401
                // reply marks the pairing as revoked.
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return new PairedSessionValidationResultDto
                    {
                        IsValid = false,
                        IsRevoked = true,
                        Message = "This device's pairing was revoked by '" + config.MasterDeviceName + "'."
                    };
                }

                // Transient connectivity issue - try rediscovery before giving up, and never wipe the
                // paired config on a plain connection failure.
                if (TryRediscoverMaster(config))
                {
                    try { return PingStatus(config, token); }
                    catch (Exception) { /* fall through */ }
                }
                return new PairedSessionValidationResultDto { IsValid = true, IsRevoked = false, Message = "Could not reach the Master to verify pairing." };
            }
            catch (Exception)
            {
                // Non-web failures are also treated as valid, with no message.
                return new PairedSessionValidationResultDto { IsValid = true, IsRevoked = false };
            }
        }

        /// <summary>
        /// Only 200 OK counts as valid. Error statuses throw out of GetResponse and are sorted by
        /// ValidateSession.
        /// </summary>
        private PairedSessionValidationResultDto PingStatus(PairingConfigurationDto config, string token)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(BuildUrl(config, "status", null));
            request.Method = "GET";
            request.Headers["X-Quametec-Pair-Token"] = token;
            request.Timeout = StatusTimeoutMs;

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // The request code is read from the body only on OK.
                    SaveMasterRequestCode(config, response);
                }
                return new PairedSessionValidationResultDto { IsValid = (response.StatusCode == HttpStatusCode.OK) };
            }
        }

        /// <summary>
        /// Reads a JSON object from the status body and stores its trimmed requestCode when it
        /// differs from the saved one. For example, a body value " ABC " with "ABC" already stored
        /// trims to an equal string, so nothing is saved. Every failure is swallowed so that it
        /// can't change the validation result.
        /// </summary>
        private void SaveMasterRequestCode(PairingConfigurationDto config, HttpWebResponse response)
        {
            try
            {
                string json;
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    json = reader.ReadToEnd();
                }
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                Dictionary<string, object> raw = serializer.Deserialize<Dictionary<string, object>>(json);
                object value;
                string requestCode = raw != null && raw.TryGetValue("requestCode", out value) ? value as string : null;
                // The "as string" cast yields null for non-string JSON values such as numbers,
                // which then count as absent.
                if (string.IsNullOrWhiteSpace(requestCode)) return;
                requestCode = requestCode.Trim();
                if (string.Equals(requestCode, config.MasterRequestCode, StringComparison.Ordinal)) return;

                config.MasterRequestCode = requestCode;
                _pairingConfigurationService.SaveConfiguration(config, null);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unlike the other operations, this one rethrows after logging, so GetContentAsync faults
        /// instead of returning an empty list. Only missing pairing data gives an empty result.
        /// </summary>
        private IList<OfflineContentItemDto> FetchManifest()
        {
            PairingConfigurationDto config = _pairingConfigurationService.GetConfiguration();
            string token;
            if (string.IsNullOrWhiteSpace(config.MasterIpAddress) || !_pairingConfigurationService.TryGetDecryptedToken(out token))
            {
                return new List<OfflineContentItemDto>();
            }

            try
            {
                return FetchManifestFrom(config, token);
            }
            catch (WebException ex)
            {
                if (TryRediscoverMaster(config))
                {
                    try
                    {
                        return FetchManifestFrom(config, token);
                    }
                    catch (Exception inner)
                    {
                        // After a rediscovery, it is the retry's exception that is logged and
                        // rethrown.
                        Pairing.PairingDiagnosticsLog.Log("FetchManifest failed after rediscovery: " + inner);
                        throw;
                    }
                }
                Pairing.PairingDiagnosticsLog.Log("FetchManifest failed: " + ex);
                throw;
            }
            catch (Exception ex)
            {
                Pairing.PairingDiagnosticsLog.Log("FetchManifest failed: " + ex);
                throw;
            }
        }

        /// <summary>
        /// Expects a JSON array of objects, one per content file, and maps each one through
        /// ToContentItem.
        /// </summary>
        private static IList<OfflineContentItemDto> FetchManifestFrom(PairingConfigurationDto config, string token)
        {
            DateTime start = DateTime.UtcNow;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(BuildUrl(config, "manifest", null));
            request.Method = "GET";
            request.Headers["X-Quametec-Pair-Token"] = token;
            request.Timeout = ManifestTimeoutMs;
            request.ReadWriteTimeout = ManifestTimeoutMs;

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                string json = reader.ReadToEnd();
                // MaxJsonLength is raised to int.MaxValue so a large manifest isn't rejected by
                // the serializer's default length limit.
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                List<Dictionary<string, object>> raw = serializer.Deserialize<List<Dictionary<string, object>>>(json);

                // Elapsed time is measured from before the request was created, so it covers
                // connecting, downloading and parsing.
                Pairing.PairingDiagnosticsLog.Log("FetchManifest parsed " + raw.Count + " row(s), " + json.Length + " json chars, in " + (long)(DateTime.UtcNow - start).TotalMilliseconds + " ms.");

                return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(raw, delegate(Dictionary<string, object> d)
                {
                    return ToContentItem(d);
                }));
            }
        }

        /// <summary>
        /// Missing or non-string text fields become null, and missing numbers become 0.
        /// </summary>
        private static OfflineContentItemDto ToContentItem(Dictionary<string, object> raw)
        {
            DateTime validUntilUtc;
            // An absent or unparseable date leaves DateTime.MinValue, because TryParse sets its
            // out value to default on failure. RoundtripKind keeps a trailing "Z" as a UTC kind.
            DateTime.TryParse(GetString(raw, "ValidUntilUtc"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out validUntilUtc);
            // Paired items have no local path because their content is streamed from the Master.
            // HasDevContentKey is set to true for every row without checking.
            return new OfflineContentItemDto
            {
                PackageId = GetString(raw, "PackageId"),
                PackageTitle = GetString(raw, "PackageTitle"),
                Board = GetString(raw, "Board"),
                Medium = GetString(raw, "Medium"),
                Standard = GetString(raw, "Standard"),
                Subject = GetString(raw, "Subject"),
                Chapter = GetString(raw, "Chapter"),
                FileId = GetString(raw, "FileId"),
                Title = GetString(raw, "Title"),
                SizeBytes = GetLong(raw, "SizeBytes"),
                Sha256 = GetString(raw, "Sha256"),
                DurationSeconds = (int)GetLong(raw, "DurationSeconds"),
                Status = GetString(raw, "Status"),
                DisplayOrder = (int)GetLong(raw, "DisplayOrder"),
                ValidUntilUtc = validUntilUtc,
                LocalEncryptedFilePath = null,
                StorageFolderPath = null,
                HasDevContentKey = true
            };
        }

        private static string GetString(Dictionary<string, object> raw, string key)
        {
            object value;
            return raw.TryGetValue(key, out value) ? value as string : null;
        }

        /// <summary>
        /// Convert.ToInt64 accepts the int, long or decimal values JavaScriptSerializer produces
        /// for numbers, and numeric strings. A decimal such as 12.5 rounds to even, giving 12.
        /// </summary>
        private static long GetLong(Dictionary<string, object> raw, string key)
        {
            object value;
            if (!raw.TryGetValue(key, out value) || value == null) return 0L;
            return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The local sidecar is checked first, which skips the network for keys already cached by
        /// CacheDevKey.
        /// </summary>
        public bool TryGetContentKey(OfflineContentItemDto item, out byte[] contentKey)
        {
            if (_devContentKeyStore.TryGetContentKey(item.PackageId, item.FileId, out contentKey))
            {
                return true;
            }

            PairingConfigurationDto config = _pairingConfigurationService.GetConfiguration();
            string token;
            if (string.IsNullOrWhiteSpace(config.MasterIpAddress) || !_pairingConfigurationService.TryGetDecryptedToken(out token))
            {
                return false;
            }

            try
            {
                return TryFetchContentKeyFrom(config, token, item, out contentKey);
            }
            catch (WebException)
            {
                if (TryRediscoverMaster(config))
                {
                    try
                    {
                        return TryFetchContentKeyFrom(config, token, item, out contentKey);
                    }
                    catch (Exception)
                    {
                        // best-effort only - a failed fetch simply means no key is returned
                    }
                }
                // Reset to null because a retry that threw may not have set the out value.
                contentKey = null;
                return false;
            }
            catch (Exception)
            {
                contentKey = null;
                return false;
            }
        }

        /// <summary>
        /// Both IDs are URI-escaped into the query string. The reply is a JSON object with a
        /// "found" flag and a "keyBase64" string. A missing or false flag, or an empty key, returns
        /// false.
        /// </summary>
        private static bool TryFetchContentKeyFrom(PairingConfigurationDto config, string token, OfflineContentItemDto item, out byte[] contentKey)
        {
            string queryString = "packageId=" + Uri.EscapeDataString(item.PackageId)
                               + "&fileId=" + Uri.EscapeDataString(item.FileId);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(BuildUrl(config, "devkey", queryString));
            request.Method = "GET";
            request.Headers["X-Quametec-Pair-Token"] = token;
            request.Timeout = DevKeyTimeoutMs;

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                string json = reader.ReadToEnd();
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                Dictionary<string, object> raw = serializer.Deserialize<Dictionary<string, object>>(json);

                object foundValue;
                if (raw == null || !raw.TryGetValue("found", out foundValue) || !(bool)foundValue)
                {
                    contentKey = null;
                    return false;
                }

                string keyBase64 = GetString(raw, "keyBase64");
                if (string.IsNullOrEmpty(keyBase64))
                {
                    contentKey = null;
                    return false;
                }

                // Decoding happens before caching, so invalid Base64 throws before anything is
                // written to disk.
                contentKey = Convert.FromBase64String(keyBase64);

                CacheDevKey(item.PackageId, item.FileId, keyBase64);
                return true;
            }
        }

        /// <summary>
        /// Merges the key into a "&lt;packageId&gt;.devkeys.json" file under the common application
        /// data folder. It writes plain UTF-8 JSON with a Keys map, which matches the plain-JSON
        /// shape DevContentKeyStore reads. All failures are swallowed.
        /// </summary>
        private static void CacheDevKey(string packageId, string fileId, string keyBase64)
        {
            try
            {
                string metadataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuameTec", "Offline", "Metadata");
                if (!Directory.Exists(metadataDir)) Directory.CreateDirectory(metadataDir);
                string filePath = Path.Combine(metadataDir, packageId + ".devkeys.json");
                if (!IsInsideFolder(metadataDir, filePath)) return;

                // SetAccessRuleProtection(true, false) drops inherited rules without copying them,
                // leaving full control for the current user as the only rule.
                FileSecurity security = new FileSecurity();
                security.SetAccessRuleProtection(true, false);
                security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl, AccessControlType.Allow));

                Dictionary<string, object> existingKeys = null;
                if (File.Exists(filePath))
                {
                    // An existing file gets the same access rules before it is read and merged.
                    File.SetAccessControl(filePath, security);
                    JavaScriptSerializer reader = new JavaScriptSerializer();
                    Dictionary<string, object> existing = reader.Deserialize<Dictionary<string, object>>(File.ReadAllText(filePath));
                    if (existing != null && existing.ContainsKey("Keys"))
                    {
                        // Merging keeps keys fetched earlier for other files of the same package.
                        // A Keys value that isn't a JSON object fails the cast, and the whole
                        // cache attempt is abandoned.
                        existingKeys = (Dictionary<string, object>)existing["Keys"];
                    }
                }
                if (existingKeys == null) existingKeys = new Dictionary<string, object>();

                // A repeated fileId overwrites its earlier key.
                existingKeys[fileId] = keyBase64;

                Dictionary<string, object> wrapper = new Dictionary<string, object>
                {
                    { "_WARNING", "TEST/DEV ONLY - raw content keys must never travel with a real package." },
                    { "Keys", existingKeys }
                };
                JavaScriptSerializer writer = new JavaScriptSerializer();
                // UTF8Encoding(false) writes no byte-order mark.
                byte[] bytes = new UTF8Encoding(false).GetBytes(writer.Serialize(wrapper));
                // FileMode.Create truncates any existing file. The security argument applies the
                // access rules to a newly created file, and FileShare.None blocks other opens
                // while writing.
                using (FileStream stream = new FileStream(filePath, FileMode.Create, FileSystemRights.Write, FileShare.None, 4096, FileOptions.None, security))
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception)
            {
                // best-effort cache only - failing to cache must never break playback
            }
        }

        /// <summary>
        /// Same containment test as in DevContentKeyStore, except that GetFullPath exceptions
        /// propagate here into CacheDevKey's catch.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string root = Path.GetFullPath(folder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                root += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Throws when no token is stored. The ping result itself is discarded; only a WebException
        /// from it triggers rediscovery, and other ping exceptions propagate to the caller.
        /// </summary>
        public Stream OpenEncryptedStream(OfflineContentItemDto item)
        {
            PairingConfigurationDto config = _pairingConfigurationService.GetConfiguration();

            string token;
            if (!_pairingConfigurationService.TryGetDecryptedToken(out token))
            {
                throw new InvalidOperationException("Not paired with a Master.");
            }

            // Ping first so that a Master whose address changed is rediscovered before the
            // stream is opened.
            try { PingMaster(config); }
            catch (WebException) { TryRediscoverMaster(config); }

            string queryString = "packageId=" + Uri.EscapeDataString(item.PackageId)
                               + "&fileId=" + Uri.EscapeDataString(item.FileId);
            string url = BuildUrl(config, "content", queryString);

            // The URL is built after any rediscovery, so it uses the updated endpoint.
            // item.SizeBytes is passed as the stream's length.
            return new SeekableHttpStream(url, token, item.SizeBytes);
        }

        private static string BuildUrl(PairingConfigurationDto config, string route, string query)
        {
            int port = config.Port > 0 ? config.Port : PairingRoutes.DefaultPort;
            string url = string.Format(CultureInfo.InvariantCulture,
                "http://{0}:{1}/quametec/{2}", config.MasterIpAddress, port, route);
            return string.IsNullOrEmpty(query) ? url : url + "?" + query;
        }

        private static ContentProviderAvailabilityDto Unavailable(string message)
        {
            return new ContentProviderAvailabilityDto { IsAvailable = false, Message = message };
        }
    }
}
