/*
 * Holds backend connection settings, with constants usable as defaults. The properties are plain
 * setters, and the two computed members pick the base URL and the timeout from them each time they
 * are read.
 */
using System;

namespace QuameTec.Application.Configuration
{
    public sealed class ApiConfiguration
    {
        public const string DefaultApiBaseUrl = "https://api.studyapp.example/studyapp/api/";
        public const string DefaultLocalProxyBaseUrl = "http://127.0.0.1:4587/api/";
        public const string DefaultSessionFilePath = "App_Data\\session.json";
        public const string DefaultLegacyChaptersEndpoint = "app_api.php/chapters";
        public const int DefaultTimeoutSeconds = 30;

        public string ApiBaseUrl { get; set; }
        public string LocalProxyBaseUrl { get; set; }
        public bool UseCaddyProxy { get; set; }
        public string SessionFilePath { get; set; }
        public string LegacyChaptersEndpoint { get; set; }
        public int TimeoutSeconds { get; set; }

        public string ActiveBaseUrl => UseCaddyProxy ? LocalProxyBaseUrl : ApiBaseUrl;

        /// <summary>
        /// An unset (0) or negative TimeoutSeconds yields 30 seconds rather than a zero timeout.
        /// </summary>
        public TimeSpan Timeout => TimeSpan.FromSeconds(TimeoutSeconds <= 0 ? DefaultTimeoutSeconds : TimeoutSeconds);
    }
}
