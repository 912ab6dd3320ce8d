using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace QuameTec.Infrastructure.Network
{
    /// <summary>
    /// Determines whether the remote API is directly reachable over a plain
    /// HTTP connection.
    ///
    /// <para>The result is cached in <c>App_Data\connectivity.json</c>. A cached
    /// success is reused on later starts; a cached failure is tested again.</para>
    /// </summary>
    public sealed class ConnectivityChecker
    {
        private readonly string _testUrl;
        private readonly string _resultFilePath;
        /// <summary>
        /// Ten seconds caps how long the first uncached check blocks startup.
        /// </summary>
        private static readonly int TimeoutMs = 10000;

        /// <param name="apiBaseUrl">
        /// The API base URL. The test endpoint is appended to form the full URL.
        /// </param>
        /// <param name="testEndpoint">
        /// Path to append for the connectivity test (e.g. <c>/health</c>).
        /// </param>
        /// <param name="baseDirectory">
        /// Application base directory. <c>App_Data\connectivity.json</c> is
        /// created relative to this path.
        /// </param>
        public ConnectivityChecker(string apiBaseUrl, string testEndpoint, string baseDirectory)
        {
            _testUrl        = apiBaseUrl.TrimEnd('/') + "/" + testEndpoint.TrimStart('/');
            _resultFilePath = Path.Combine(baseDirectory, "App_Data", "connectivity.json");
        }

        /// <summary>
        /// Returns <c>true</c> if the API is directly reachable.
        /// Reads from cache if available; otherwise tests immediately.
        /// </summary>
        public bool CanReachApiDirectly()
        {
            // Try the cached value first — avoids a blocking HTTP call on every startup.
            ConnectivityResult cached = ReadCachedResult();
            // A success is trusted indefinitely; only ResetCache forces a new test. CheckedAt is
            // written but never read.
            if (cached != null && cached.DirectApiWorks)
                return true;   // Cached success — skip test, assume still reachable.

            // No cache or cached failure — test now.
            bool works = TestDirectConnection();
            // Failures are saved as well, yet they are retested on every call, so the file mainly
            // records the last outcome.
            SaveResult(works);
            return works;
        }

        /// <summary>
        /// Clears the cached result so the next call to
        /// <see cref="CanReachApiDirectly"/> performs a fresh network test.
        /// </summary>
        public void ResetCache()
        {
            try
            {
                if (File.Exists(_resultFilePath))
                    File.Delete(_resultFilePath);
            }
            catch
            {
                // Best-effort.
            }
        }

        // ------------------------------------------------------------------
        // Private helpers
        // ------------------------------------------------------------------

        private bool TestDirectConnection()
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(_testUrl);
                req.Method  = "GET";
                req.Timeout = TimeoutMs;

                // Any HTTP response (even 4xx) means the network path is open.
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    // Status 500 and above means the server was reached but is failing, so it
                    // counts as unusable.
                    return (int)resp.StatusCode < 500;
                }
            }
            catch (WebException ex)
            {
                // A WebException with a response (even an error status) still
                // counts as "can reach" — only a network-level failure
                // (NameResolutionFailure, ConnectionRefused, Timeout,
                // SecureChannelFailure) counts as "cannot".
                if (ex.Response is HttpWebResponse hwr && (int)hwr.StatusCode < 500)
                    return true;

                return false;
            }
            catch
            {
                return false;
            }
        }

        private ConnectivityResult ReadCachedResult()
        {
            try
            {
                if (!File.Exists(_resultFilePath))
                    return null;

                string json = File.ReadAllText(_resultFilePath, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(json))
                    return null;

                DataContractJsonSerializer ser =
                    new DataContractJsonSerializer(typeof(ConnectivityResult));

                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    return ser.ReadObject(ms) as ConnectivityResult;
                }
            }
            catch
            {
                // A corrupt or unreadable cache is treated as absent, which leads to a fresh test.
                return null;
            }
        }

        private void SaveResult(bool directApiWorks)
        {
            try
            {
                string dir = Path.GetDirectoryName(_resultFilePath);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                ConnectivityResult result = new ConnectivityResult
                {
                    DirectApiWorks = directApiWorks,
                    CheckedAt      = DateTime.UtcNow.ToString("o")
                };

                DataContractJsonSerializer ser =
                    new DataContractJsonSerializer(typeof(ConnectivityResult));

                using (MemoryStream ms = new MemoryStream())
                {
                    ser.WriteObject(ms, result);
                    File.WriteAllText(_resultFilePath,
                        Encoding.UTF8.GetString(ms.ToArray()),
                        Encoding.UTF8);
                }
            }
            catch
            {
                // Best-effort: if the file can't be written, the app just
                // re-tests on next startup. No crash.
            }
        }

        // ------------------------------------------------------------------
        // DTO for DataContractJsonSerializer.
        // ------------------------------------------------------------------

        [DataContract]
        private class ConnectivityResult
        {
            [DataMember(Name = "directApiWorks")]
            public bool DirectApiWorks { get; set; }

            [DataMember(Name = "checkedAt")]
            public string CheckedAt { get; set; }
        }
    }
}
