/*
 * Talks to the installation server for one field install. It submits an installation request,
 * polls that request's status, downloads its license token, lists the package catalog and reports
 * completion. The constructor sets the base address and installer key header on the HttpClient it
 * is given, and every call then uses relative paths under installations/. No public method throws:
 * argument checks, non-success status codes and any caught exception all become a result with
 * IsSuccess = false and an ErrorMessage. The request code returned by SubmitRequestAsync is the
 * key that the later calls take.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Infrastructure.Offline.Security;

namespace QuameTec.Infrastructure.Api
{
    /// <summary>
    /// Field-install client. Authenticates with the shared installer API key only.
    /// </summary>
    public sealed class FieldInstallApiClient : IFieldInstallApiClient
    {
        /// <summary>
        /// The injected client is configured in place, so its base address and default header are
        /// shared with any other holder of the same instance.
        /// </summary>
        private readonly HttpClient _httpClient;

        /// <summary>
        /// baseUrl must be an absolute URL: null or empty becomes "/", which is not absolute, so
        /// the Uri constructor throws. HttpClient only lets BaseAddress change before its first
        /// request, so the client passed in must not have sent one yet.
        /// </summary>
        public FieldInstallApiClient(HttpClient httpClient, string baseUrl, string installerApiKey)
        {
            if (httpClient == null) throw new ArgumentNullException(nameof(httpClient));

            _httpClient = httpClient;
            // A trailing slash is forced so that relative paths append to the base rather than
            // replace its last segment. Bases ending in "/api" and "/api/" both resolve
            // "installations/packages" under "api/"; without the slash, the "api" segment would be
            // dropped.
            _httpClient.BaseAddress = new Uri((baseUrl ?? string.Empty).TrimEnd('/') + "/", UriKind.Absolute);

            // A blank key leaves any existing header as it is, so requests carry a key only if the
            // client already had one.
            if (!string.IsNullOrWhiteSpace(installerApiKey))
            {
                // Add appends another value to an existing custom header, so removing first keeps
                // exactly one value when this HttpClient was set up before.
                _httpClient.DefaultRequestHeaders.Remove("X-Installer-Api-Key");
                _httpClient.DefaultRequestHeaders.Add("X-Installer-Api-Key", installerApiKey);
            }
        }

        public async Task<InstallationRequestStatusDto> SubmitRequestAsync(SubmitInstallationRequestDto request)
        {
            if (request == null)
            {
                return Failure("No request data provided.");
            }

            // The keys are the JSON field names the server reads. A null package list goes out as
            // an empty array rather than null. When the caller gives no MAC addresses,
            // DeviceFingerprintHelper.GetMacAddresses supplies them here, nested under
            // deviceFingerprint.
            var body = new Dictionary<string, object>
            {
                { "schoolName", request.SchoolName },
                { "schoolRegion", request.SchoolRegion },
                { "technicianUserId", request.TechnicianUserId },
                { "endUserMobileNumber", request.EndUserMobileNumber },
                { "endUserFirstName", request.EndUserFirstName },
                { "endUserSurname", request.EndUserSurname },
                { "deploymentType", request.DeploymentType },
                { "appVersion", request.AppVersion },
                { "requestedPackageIds", request.RequestedPackageIds ?? Array.Empty<string>() },
                {
                    "deviceFingerprint",
                    new Dictionary<string, object>
                    {
                        { "macAddresses", request.MacAddresses ?? DeviceFingerprintHelper.GetMacAddresses() }
                    }
                }
            };

            try
            {
                using (var content = new StringContent(new JavaScriptSerializer().Serialize(body), Encoding.UTF8, "application/json"))
                using (var response = await _httpClient.PostAsync("installations/requests", content).ConfigureAwait(false))
                {
                    // The body is read before the status check so that ExtractError can pull a
                    // message from an error response's JSON.
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        return Failure(ExtractError(json, response.StatusCode));
                    }

                    // Only requestCode and status are read from a success body. Missing keys leave
                    // those properties null while IsSuccess stays true.
                    var parsed = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                    return new InstallationRequestStatusDto
                    {
                        IsSuccess = true,
                        RequestCode = GetString(parsed, "requestCode"),
                        Status = GetString(parsed, "status")
                    };
                }
            }
            catch (Exception ex)
            {
                // Any exception in the block lands here, including one thrown while parsing a
                // success body, and is reported with the innermost exception's message.
                return Failure("Could not reach the server: " + DescribeConnectionError(ex));
            }
        }

        public async Task<InstallationRequestStatusDto> GetStatusAsync(string requestCode)
        {
            if (string.IsNullOrWhiteSpace(requestCode))
            {
                return Failure("No request code provided.");
            }

            try
            {
                // Escaping keeps the code as one path segment: a code of "A/B" becomes "A%2FB"
                // rather than adding a level to the path.
                var endpoint = "installations/requests/" + Uri.EscapeDataString(requestCode) + "/status";
                using (var response = await _httpClient.GetAsync(endpoint).ConfigureAwait(false))
                {
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        return Failure(ExtractError(json, response.StatusCode));
                    }

                    // Besides the fields that submit reads, the status reply also carries the
                    // decision time and note. All four stay null when the server omits them.
                    var parsed = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                    return new InstallationRequestStatusDto
                    {
                        IsSuccess = true,
                        RequestCode = GetString(parsed, "requestCode"),
                        Status = GetString(parsed, "status"),
                        DecidedAtUtc = GetString(parsed, "decidedAtUtc"),
                        DecisionNote = GetString(parsed, "decisionNote")
                    };
                }
            }
            catch (Exception ex)
            {
                return Failure("Could not reach the server: " + DescribeConnectionError(ex));
            }
        }

        public async Task<FetchLicenseResultDto> FetchLicenseAsync(string requestCode)
        {
            if (string.IsNullOrWhiteSpace(requestCode))
            {
                return new FetchLicenseResultDto { IsSuccess = false, ErrorMessage = "No request code provided." };
            }

            try
            {
                // The license URL carries this machine's MAC addresses as a query string built by
                // DeviceFingerprintHelper, so the server receives them with each fetch.
                var endpoint = "installations/requests/" + Uri.EscapeDataString(requestCode) + "/license" +
                               DeviceFingerprintHelper.BuildMacQueryString(DeviceFingerprintHelper.GetMacAddresses());
                using (var response = await _httpClient.GetAsync(endpoint).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        // The body is read as text only on failure, to get the error message; a
                        // success body is read once below, as bytes.
                        var errJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        return new FetchLicenseResultDto { IsSuccess = false, ErrorMessage = ExtractError(errJson, response.StatusCode) };
                    }

                    // The token is kept as raw bytes with no text decoding, so the caller gets
                    // exactly what the server sent.
                    var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    return new FetchLicenseResultDto { IsSuccess = true, TokenJsonBytes = bytes };
                }
            }
            catch (Exception ex)
            {
                return new FetchLicenseResultDto { IsSuccess = false, ErrorMessage = "Could not reach the server: " + DescribeConnectionError(ex) };
            }
        }

        public async Task<PackageCatalogResultDto> ListPackagesAsync()
        {
            try
            {
                using (var response = await _httpClient.GetAsync("installations/packages").ConfigureAwait(false))
                {
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        return new PackageCatalogResultDto { IsSuccess = false, ErrorMessage = ExtractError(json, response.StatusCode) };
                    }

                    var parsed = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                    var items = new List<PackageCatalogItemDto>();
                    // JavaScriptSerializer turns JSON arrays into ArrayList and objects into
                    // Dictionary<string, object>, so these type tests match its output. A reply
                    // without an "items" array still counts as success, with an empty catalog.
                    if (parsed != null && parsed.TryGetValue("items", out var itemsObj) && itemsObj is ArrayList list)
                    {
                        foreach (var raw in list)
                        {
                            // Array entries that are not JSON objects, such as strings or nulls,
                            // are skipped instead of failing the whole list.
                            if (!(raw is Dictionary<string, object> item))
                            {
                                continue;
                            }

                            items.Add(new PackageCatalogItemDto
                            {
                                PackageId = GetString(item, "packageId"),
                                Title = GetString(item, "title"),
                                Board = GetString(item, "board"),
                                Medium = GetString(item, "medium"),
                                Standard = GetString(item, "standard"),
                                Subject = GetString(item, "subject"),
                                Chapter = GetString(item, "chapter"),
                                Description = GetString(item, "description")
                            });
                        }
                    }

                    return new PackageCatalogResultDto { IsSuccess = true, Items = items.ToArray() };
                }
            }
            catch (Exception ex)
            {
                return new PackageCatalogResultDto { IsSuccess = false, ErrorMessage = "Could not reach the server: " + DescribeConnectionError(ex) };
            }
        }

        public async Task<InstallationCompleteResultDto> ReportInstallationCompleteAsync(string requestCode, string appVersion)
        {
            if (string.IsNullOrWhiteSpace(requestCode))
            {
                return new InstallationCompleteResultDto { IsSuccess = false, ErrorMessage = "No request code provided." };
            }

            // A null appVersion is still sent, as a JSON null.
            var body = new Dictionary<string, object> { { "appVersion", appVersion } };
            try
            {
                using (var content = new StringContent(new JavaScriptSerializer().Serialize(body), Encoding.UTF8, "application/json"))
                using (var response = await _httpClient.PostAsync(
                    "installations/requests/" + Uri.EscapeDataString(requestCode) + "/complete",
                    content).ConfigureAwait(false))
                {
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        return new InstallationCompleteResultDto { IsSuccess = false, ErrorMessage = ExtractError(json, response.StatusCode) };
                    }

                    // Only installedAtUtc is read back, kept as the string the server sent.
                    var parsed = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                    return new InstallationCompleteResultDto
                    {
                        IsSuccess = true,
                        InstalledAtUtc = GetString(parsed, "installedAtUtc")
                    };
                }
            }
            catch (Exception ex)
            {
                return new InstallationCompleteResultDto { IsSuccess = false, ErrorMessage = "Could not reach the server: " + DescribeConnectionError(ex) };
            }
        }

        /// <summary>
        /// Builds a failed result for the submit and status calls; the other methods return
        /// different DTO types, so they build their failures inline.
        /// </summary>
        private static InstallationRequestStatusDto Failure(string message)
        {
            return new InstallationRequestStatusDto { IsSuccess = false, ErrorMessage = message };
        }

        /// <summary>
        /// Returns the message of the innermost exception, which carries the
        /// actual cause of a connection failure.
        /// </summary>
        private static string DescribeConnectionError(Exception ex)
        {
            // Walks the InnerException chain down to its last link. An HttpRequestException
            // wrapping a WebException wrapping a SocketException yields the SocketException's
            // message. An exception with no inner one returns its own message.
            var current = ex;
            while (current.InnerException != null)
            {
                current = current.InnerException;
            }

            return current.Message;
        }

        /// <summary>
        /// Prefers the server's own message from an "error" field in the JSON body. If the body is
        /// not a JSON object or has no non-blank error, the message falls back to the status code,
        /// so a 404 without JSON gives "Request failed with status 404.".
        /// </summary>
        private static string ExtractError(string json, System.Net.HttpStatusCode statusCode)
        {
            // Parse failures are swallowed here so that a malformed body still yields the
            // status-code message below.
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
        /// Returns null for a null dictionary, a missing key or a JSON null. Any other value goes
        /// through Convert.ToString, so the number 5 becomes "5" and the boolean true becomes
        /// "True".
        /// </summary>
        private static string GetString(Dictionary<string, object> dict, string key)
        {
            return dict != null && dict.TryGetValue(key, out var value) && value != null
                ? Convert.ToString(value)
                : null;
        }
    }
}
