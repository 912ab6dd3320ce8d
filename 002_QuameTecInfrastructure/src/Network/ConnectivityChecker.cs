/*
 * Decides whether the API test URL can be reached by two routes: a plain HttpWebRequest through
 * the platform TLS stack, and an HttpClient over ManagedTlsHttpHandler. Each public check first
 * reads App_Data/connectivity.json under the given base directory and returns true without probing
 * when that route is already recorded as working. Otherwise it probes once, merges only its own
 * flag and a timestamp into the file, and returns the probe result. A false result is never
 * treated as cached, so a failing route is probed again on every call until it succeeds.
 * ResetCache deletes the file to force fresh probes of both routes.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using QuameTec.Infrastructure.Diagnostics;

namespace QuameTec.Infrastructure.Network
{
    /// <summary>
    /// Probes HTTPS reachability of the API and caches the result in a JSON file.
    /// </summary>
    public sealed class ConnectivityChecker
    {
        /// <summary>
        /// This is the stored shape of the cache file. The DataMember names are the JSON keys
        /// written and read, so a file whose keys differ reads back with both flags false.
        /// </summary>
        [DataContract]
        private class ConnectivityResult
        {
            [DataMember(Name = "directApiWorks")]
            public bool DirectApiWorks { get; set; }

            [DataMember(Name = "managedBridgeWorks")]
            public bool ManagedBridgeWorks { get; set; }

            /// <summary>
            /// Holds the UTC time of the latest probe of either route, in the round-trip "o"
            /// format.
            /// </summary>
            [DataMember(Name = "checkedAt")]
            public string CheckedAt { get; set; }
        }

        /// <summary>
        /// Shared by both probes: the request timeout for the direct call and the HttpClient
        /// timeout for the bridge, 10 seconds each.
        /// </summary>
        private static readonly int TimeoutMs = 10000;

        private readonly string _testUrl;
        private readonly string _resultFilePath;

        public ConnectivityChecker(string apiBaseUrl, string testEndpoint, string baseDirectory)
        {
            // Trimming makes exactly one slash separate the parts. For example, "base/" and
            // "/ping" give "base/ping", and so do "base" and "ping".
            _testUrl = apiBaseUrl.TrimEnd('/') + "/" + testEndpoint.TrimStart('/');
            _resultFilePath = Path.Combine(baseDirectory, "App_Data", "connectivity.json");
        }

        public bool CanReachApiDirectly()
        {
            ConnectivityResult cached = ReadCachedResult();
            // Only a cached true skips the probe. A cached false, a missing file or an unreadable
            // file all lead to a new test.
            if (cached != null && cached.DirectApiWorks) return true;

            bool works = TestDirectConnection();
            SaveResult(works);
            return works;
        }

        public bool CanReachApiViaManagedTlsBridge()
        {
            ConnectivityResult cached = ReadCachedResult();
            if (cached != null && cached.ManagedBridgeWorks) return true;

            bool works = TestManagedBridgeConnection();
            SaveManagedBridgeResult(works);
            return works;
        }

        private bool TestManagedBridgeConnection()
        {
            try
            {
                // A new handler and client are created and disposed for each probe. The blocking
                // GetResult wait keeps this method synchronous, like the direct probe.
                using (var bridgeHandler = new ManagedTlsHttpHandler())
                using (var client = new System.Net.Http.HttpClient(bridgeHandler)
                {
                    Timeout = TimeSpan.FromMilliseconds(TimeoutMs)
                })
                using (var response = client.GetAsync(_testUrl).GetAwaiter().GetResult())
                {
                    // Any answer below 500 counts as reachable, because a 4xx still proves that
                    // the TLS handshake and the HTTP exchange completed. For example, 404 gives
                    // true and 503 gives false.
                    return (int)response.StatusCode < 500;
                }
            }
            catch (Exception ex)
            {
                AppErrorLog.LogException("Connectivity", "Managed TLS bridge failed to reach " + _testUrl + ".", ex);
                return false;
            }
        }

        public void ResetCache()
        {
            try
            {
                // Delete errors are swallowed. A file that cannot be removed keeps serving its
                // cached true flags.
                if (File.Exists(_resultFilePath)) File.Delete(_resultFilePath);
            }
            catch { }
        }

        private bool TestDirectConnection()
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(_testUrl);
                request.Method = "GET";
                request.Timeout = TimeoutMs;

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return (int)response.StatusCode < 500;
                }
            }
            catch (WebException ex)
            {
                // HttpWebRequest throws WebException for 4xx responses too. The status carried in
                // ex.Response is therefore checked again with the same below-500 rule, so a 401
                // still counts as reachable.
                var httpResponse = ex.Response as HttpWebResponse;
                if (httpResponse != null && (int)httpResponse.StatusCode < 500)
                    return true;
                AppErrorLog.Log("Connectivity", "Direct SChannel call to " + _testUrl + " failed: " + ex.Status + " - " + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                AppErrorLog.LogException("Connectivity", "Direct SChannel call to " + _testUrl + " failed.", ex);
                return false;
            }
        }

        private ConnectivityResult ReadCachedResult()
        {
            try
            {
                // A missing, blank, unreadable or malformed file gives null, which callers treat
                // as nothing cached.
                if (!File.Exists(_resultFilePath)) return null;
                string json = File.ReadAllText(_resultFilePath, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(json)) return null;

                var serializer = new DataContractJsonSerializer(typeof(ConnectivityResult));
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                    return serializer.ReadObject(ms) as ConnectivityResult;
            }
            catch { return null; }
        }

        private void SaveResult(bool directApiWorks)
        {
            // Only the direct flag and the timestamp change here. SaveMerged keeps the bridge flag
            // already in the file.
            SaveMerged(existing =>
            {
                existing.DirectApiWorks = directApiWorks;
                existing.CheckedAt = DateTime.UtcNow.ToString("o");
            });
        }

        private void SaveManagedBridgeResult(bool managedBridgeWorks)
        {
            SaveMerged(existing =>
            {
                existing.ManagedBridgeWorks = managedBridgeWorks;
                existing.CheckedAt = DateTime.UtcNow.ToString("o");
            });
        }

        private void SaveMerged(Action<ConnectivityResult> apply)
        {
            try
            {
                string dir = Path.GetDirectoryName(_resultFilePath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                // The file is read again right before the change is applied, so the other route's
                // flag survives. If the read fails, a fresh result is written, and its other flag
                // is false.
                ConnectivityResult existing = ReadCachedResult() ?? new ConnectivityResult();
                apply(existing);

                var serializer = new DataContractJsonSerializer(typeof(ConnectivityResult));
                using (var ms = new MemoryStream())
                {
                    serializer.WriteObject(ms, existing);
                    // Write errors are ignored. A failed save only means the next call probes
                    // again.
                    File.WriteAllText(_resultFilePath, Encoding.UTF8.GetString(ms.ToArray()), Encoding.UTF8);
                }
            }
            catch { }
        }
    }
}
