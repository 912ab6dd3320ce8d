/*
 * Keeps an installed copy in touch with the server after setup, using the request code as the key.
 * It checks this device's license status, reports the LAN sharing setup and uploads usage
 * statistics. The caller's HttpClient is used as given, so its base address and any headers must
 * already be set. The status check returns a result DTO with defaults for absent fields, while the
 * two reports return only true or false. Usage failures are also written to AppErrorLog, and every
 * exception is caught rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Infrastructure.Diagnostics;
using QuameTec.Infrastructure.Offline.Security;

namespace QuameTec.Infrastructure.Api
{
    /// <summary>
    /// Checks license status and reports LAN sharing and usage through the
    /// HttpClient supplied by the caller.
    /// </summary>
    public sealed class LicenseSyncApiClient : ILicenseSyncApiClient
    {
        /// <summary>
        /// Nothing is configured here. Relative endpoints below resolve against whatever
        /// BaseAddress the caller set, and HttpClient throws on a relative URI when none is set.
        /// </summary>
        private readonly HttpClient _httpClient;

        public LicenseSyncApiClient(HttpClient httpClient)
        {
            if (httpClient == null) throw new ArgumentNullException(nameof(httpClient));
            _httpClient = httpClient;
        }

        public async Task<LicenseSyncResultDto> CheckSyncStatusAsync(string requestCode, string appVersion = null)
        {
            if (string.IsNullOrWhiteSpace(requestCode))
            {
                return Failure("No request code provided.");
            }

            try
            {
                // This machine's MAC addresses and the optional app version travel in the query
                // string built by DeviceFingerprintHelper.
                var endpoint = "installations/requests/" + Uri.EscapeDataString(requestCode) + "/license-status" +
                               DeviceFingerprintHelper.BuildMacQueryString(DeviceFingerprintHelper.GetMacAddresses(), appVersion);
                using (var response = await _httpClient.GetAsync(endpoint).ConfigureAwait(false))
                {
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        return Failure(ExtractError(json, response.StatusCode));
                    }

                    // Absent or unusable fields fall back to fixed defaults: deviceMatches to
                    // true, isBound to false and syncIntervalDays to 0. These match the DTO's own
                    // initial values.
                    var parsed = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                    return new LicenseSyncResultDto
                    {
                        IsSuccess = true,
                        Status = GetString(parsed, "status"),
                        RevokedAtUtc = GetString(parsed, "revokedAtUtc"),
                        RevocationReason = GetString(parsed, "revocationReason"),
                        ServerTimeUtc = GetString(parsed, "serverTimeUtc"),
                        DeviceMatches = GetBool(parsed, "deviceMatches", true),
                        IsBound = GetBool(parsed, "isBound", false),
                        SyncIntervalDays = GetInt(parsed, "syncIntervalDays", 0)
                    };
                }
            }
            catch (Exception ex)
            {
                // The message comes from the caught exception itself; its inner exceptions are not
                // walked.
                return Failure("Could not reach the server: " + ex.Message);
            }
        }

        public async Task<bool> ReportLanSharingAsync(string requestCode, bool isMasterModeEnabled, IEnumerable<PairedDeviceDto> pairedClients)
        {
            if (string.IsNullOrWhiteSpace(requestCode))
            {
                // Without a request code there is no URL to post to, so the report counts as not
                // delivered.
                return false;
            }

            var clients = new List<object>();
            // A null sequence sends an empty pairedClients array, so the master-mode flag is still
            // reported.
            if (pairedClients != null)
            {
                foreach (var client in pairedClients)
                {
                    // Entries without a client id are dropped rather than sent.
                    if (client == null || string.IsNullOrWhiteSpace(client.ClientId))
                    {
                        continue;
                    }

                    // pairedAtUtc uses the round-trip "o" format, which keeps the full fractional
                    // seconds and the time zone marker.
                    clients.Add(new Dictionary<string, object>
                    {
                        { "clientId", client.ClientId },
                        { "deviceName", client.DeviceName },
                        { "pairedAtUtc", client.PairedAtUtc.ToString("o") }
                    });
                }
            }

            var body = new Dictionary<string, object>
            {
                { "isMasterModeEnabled", isMasterModeEnabled },
                { "pairedClients", clients }
            };

            try
            {
                using (var content = new StringContent(new JavaScriptSerializer().Serialize(body), Encoding.UTF8, "application/json"))
                using (var response = await _httpClient.PostAsync(
                    "installations/requests/" + Uri.EscapeDataString(requestCode) + "/lan-sharing",
                    content).ConfigureAwait(false))
                {
                    // Only the status code matters; the response body is never read.
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception)
            {
                // Any failure, whether in the network or in serialization, is reported as false
                // with nothing logged.
                return false;
            }
        }

        public async Task<bool> ReportUsageAsync(string requestCode, UsageReportDto usageReport)
        {
            // A missing code or report means nothing is sent, and the call returns false.
            if (string.IsNullOrWhiteSpace(requestCode) || usageReport == null)
            {
                return false;
            }

            var contentUsage = new List<object>();
            if (usageReport.ContentUsage != null)
            {
                foreach (var row in usageReport.ContentUsage)
                {
                    // Rows without a file id are skipped. Null summaries below are skipped too,
                    // but summaries get no id check.
                    if (row == null || string.IsNullOrWhiteSpace(row.FileId))
                    {
                        continue;
                    }

                    contentUsage.Add(new Dictionary<string, object>
                    {
                        { "fileId", row.FileId },
                        { "title", row.Title },
                        { "board", row.Board },
                        { "medium", row.Medium },
                        { "standard", row.Standard },
                        { "subject", row.Subject },
                        { "chapter", row.Chapter },
                        { "sessions", row.Sessions },
                        { "timeSpentSeconds", row.TimeSpentSeconds },
                        { "started", row.Started },
                        { "completed", row.Completed },
                        { "lastAccessedUtc", row.LastAccessedUtc.ToString("o") }
                    });
                }
            }

            var subjectSummaries = new List<object>();
            if (usageReport.SubjectSummaries != null)
            {
                foreach (var summary in usageReport.SubjectSummaries)
                {
                    if (summary == null)
                    {
                        continue;
                    }

                    subjectSummaries.Add(new Dictionary<string, object>
                    {
                        { "board", summary.Board },
                        { "medium", summary.Medium },
                        { "standard", summary.Standard },
                        { "subject", summary.Subject },
                        { "totalContentCount", summary.TotalContentCount },
                        { "watchedContentCount", summary.WatchedContentCount },
                        { "completedContentCount", summary.CompletedContentCount },
                        { "timeSpentSeconds", summary.TimeSpentSeconds }
                    });
                }
            }

            // The nullable launch and last-used times become JSON null when unset, through the ?.
            // operator, instead of a formatted default date.
            var body = new Dictionary<string, object>
            {
                { "appVersion", usageReport.AppVersion },
                { "firstLaunchUtc", usageReport.FirstLaunchUtc?.ToString("o") },
                { "lastUsedUtc", usageReport.LastUsedUtc?.ToString("o") },
                { "totalSessions", usageReport.TotalSessions },
                { "totalLearningTimeSeconds", usageReport.TotalLearningTimeSeconds },
                { "contentStartedCount", usageReport.ContentStartedCount },
                { "contentCompletedCount", usageReport.ContentCompletedCount },
                { "lastContentTitle", usageReport.LastContentTitle },
                { "lastBoard", usageReport.LastBoard },
                { "lastMedium", usageReport.LastMedium },
                { "lastStandard", usageReport.LastStandard },
                { "lastSubject", usageReport.LastSubject },
                { "usageStatus", usageReport.UsageStatus },
                { "contentUsage", contentUsage },
                { "subjectSummaries", subjectSummaries }
            };

            try
            {
                using (var content = new StringContent(new JavaScriptSerializer().Serialize(body), Encoding.UTF8, "application/json"))
                using (var response = await _httpClient.PostAsync(
                    "installations/requests/" + Uri.EscapeDataString(requestCode) + "/usage",
                    content).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        // The error body is read on a best-effort basis: if reading it fails, the
                        // log entry is still written, just without the body.
                        string responseBody = null;
                        try
                        {
                            responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        }
                        catch (Exception)
                        {
                        }

                        // The entry carries the status as both a number and a name, for example
                        // "(500 InternalServerError)", plus the request code and any body text.
                        AppErrorLog.Log("UsageSync",
                            "ReportUsageAsync got a non-success response (" + (int)response.StatusCode + " " + response.StatusCode + ") " +
                            "for requestCode=" + requestCode + (string.IsNullOrWhiteSpace(responseBody) ? string.Empty : ": " + responseBody));
                    }

                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged with the request code, then turned into false.
                AppErrorLog.LogException("UsageSync", "ReportUsageAsync threw for requestCode=" + requestCode + ".", ex);
                return false;
            }
        }

        /// <summary>
        /// Builds the failed status-check result; the two report methods return plain booleans and
        /// do not use it.
        /// </summary>
        private static LicenseSyncResultDto Failure(string message)
        {
            return new LicenseSyncResultDto { IsSuccess = false, ErrorMessage = message };
        }

        /// <summary>
        /// Uses the body's non-blank "error" field when the body parses as a JSON object. Otherwise
        /// the message is built from the status code, for example "Request failed with status
        /// 403.".
        /// </summary>
        private static string ExtractError(string json, System.Net.HttpStatusCode statusCode)
        {
            try
            {
                var parsed = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                var error = GetString(parsed, "error");
                if (!string.IsNullOrWhiteSpace(error))
                {
                    return error;
                }
            }
            catch (Exception)
            {
            }

            return "Request failed with status " + (int)statusCode + ".";
        }

        /// <summary>
        /// Null for a null dictionary, a missing key or a JSON null; otherwise the value's
        /// Convert.ToString text.
        /// </summary>
        private static string GetString(Dictionary<string, object> dict, string key)
        {
            return dict != null && dict.TryGetValue(key, out var value) && value != null
                ? Convert.ToString(value)
                : null;
        }

        /// <summary>
        /// Only a real JSON boolean is accepted. A string "true", a number or a null gives the
        /// default.
        /// </summary>
        private static bool GetBool(Dictionary<string, object> dict, string key, bool defaultValue)
        {
            return dict != null && dict.TryGetValue(key, out var value) && value is bool b ? b : defaultValue;
        }

        /// <summary>
        /// Convert.ToInt32 covers the int and decimal values JavaScriptSerializer produces, and
        /// numeric strings too. Both 7 and "7" give 7, and a decimal 2.5 rounds to even, giving 2.
        /// Non-numeric text or a value outside Int32 range throws, and the default is returned.
        /// </summary>
        private static int GetInt(Dictionary<string, object> dict, string key, int defaultValue)
        {
            if (dict == null || !dict.TryGetValue(key, out var value) || value == null)
            {
                return defaultValue;
            }

            try
            {
                return Convert.ToInt32(value);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }
}
