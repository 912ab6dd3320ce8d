/*
 * Wraps an HTTP JSON API for OTP login and signup, lookup lists (user types, boards, mediums,
 * standards) and device removal. Auth calls go through PostAsync and PostCoreAsync, and
 * RemoveDeviceAsync has its own DELETE path. These flows turn status codes, empty bodies and
 * exceptions into an AuthResultDto instead of throwing. Lookup calls go through GetLookupAsync and
 * GetLookupCoreAsync, and any failure gives an empty list. Responses are read twice: once with
 * DataContractJsonSerializer for the typed fields, and once with JavaScriptSerializer as a loose
 * dictionary to fill fields the typed pass left empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Infrastructure.Diagnostics;

namespace QuameTec.Infrastructure.Api
{
    public sealed class AuthApiClient : IAuthApiClient
    {
        /// <summary>
        /// One HttpClient instance serves every call; the endpoint strings below are passed to it
        /// exactly as stored.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly string _loginOtpEndpoint;
        private readonly string _verifyLoginOtpEndpoint;
        private readonly string _signupOtpEndpoint;
        private readonly string _verifySignupOtpEndpoint;
        private readonly string _completeSignupEndpoint;
        private readonly string _userTypesEndpoint;
        private readonly string _boardsEndpoint;
        private readonly string _mediumsEndpoint;
        private readonly string _standardsEndpoint;
        private readonly string _devicesEndpoint;

        /// <summary>
        /// Arguments are stored without checks; only the devices endpoint has a default, "devices".
        /// </summary>
        public AuthApiClient(
            HttpClient httpClient,
            string loginOtpEndpoint,
            string verifyLoginOtpEndpoint,
            string signupOtpEndpoint,
            string verifySignupOtpEndpoint,
            string completeSignupEndpoint,
            string userTypesEndpoint,
            string boardsEndpoint,
            string mediumsEndpoint,
            string standardsEndpoint,
            string devicesEndpoint = "devices")
        {
            _httpClient = httpClient;
            _loginOtpEndpoint = loginOtpEndpoint;
            _verifyLoginOtpEndpoint = verifyLoginOtpEndpoint;
            _signupOtpEndpoint = signupOtpEndpoint;
            _verifySignupOtpEndpoint = verifySignupOtpEndpoint;
            _completeSignupEndpoint = completeSignupEndpoint;
            _userTypesEndpoint = userTypesEndpoint;
            _boardsEndpoint = boardsEndpoint;
            _mediumsEndpoint = mediumsEndpoint;
            _standardsEndpoint = standardsEndpoint;
            _devicesEndpoint = devicesEndpoint;
        }

        /// <summary>
        /// Each auth method forwards to PostAsync, so network errors and timeouts come back as a
        /// failed result rather than an exception.
        /// </summary>
        public Task<AuthResultDto> SendLoginOtpAsync(LoginOtpRequestDto request)
        {
            return PostAsync(_loginOtpEndpoint, request);
        }

        public Task<AuthResultDto> VerifyLoginOtpAsync(VerifyOtpRequestDto request)
        {
            return PostAsync(_verifyLoginOtpEndpoint, request);
        }

        public Task<AuthResultDto> SendSignupOtpAsync(SignupOtpRequestDto request)
        {
            return PostAsync(_signupOtpEndpoint, request);
        }

        public Task<AuthResultDto> VerifySignupOtpAsync(VerifyOtpRequestDto request)
        {
            return PostAsync(_verifySignupOtpEndpoint, request);
        }

        public Task<AuthResultDto> CompleteSignupAsync(SignupProfileRequestDto request)
        {
            return PostAsync(_completeSignupEndpoint, request);
        }

        public Task<IList<LookupItemDto>> GetUserTypesAsync()
        {
            // A null request with object as the type argument makes GetLookupCoreAsync send a GET
            // with no body.
            return GetLookupAsync<object>(_userTypesEndpoint, null, "data");
        }

        public Task<IList<LookupItemDto>> GetBoardsAsync()
        {
            return GetLookupAsync<object>(_boardsEndpoint, null, "data");
        }

        public Task<IList<LookupItemDto>> GetMediumsAsync(LookupRequestDto request)
        {
            // A non-null request is serialized and POSTed; a null one falls back to a GET.
            return GetLookupAsync(_mediumsEndpoint, request, "data");
        }

        public async Task<IList<LookupItemDto>> GetStandardsAsync(LookupRequestDto request)
        {
            // The result is copied into a new list so the sort does not touch the list
            // GetLookupAsync built.
            var items = await GetLookupAsync(_standardsEndpoint, request, "data").ConfigureAwait(false);
            var ordered = new List<LookupItemDto>(items);
            // List.Sort is not stable, so standards with the same number, or with no digits, may
            // come out in any relative order.
            ordered.Sort(CompareStandards);
            return ordered;
        }

        public async Task<AuthResultDto> RemoveDeviceAsync(string jti)
        {
            // A blank identifier returns a failure at once, and no request is sent.
            if (string.IsNullOrWhiteSpace(jti))
            {
                return new AuthResultDto { IsSuccess = false, Message = "No device identifier was provided." };
            }

            try
            {
                // The base endpoint loses any trailing slash and the identifier is escaped;
                // "devices/" with "ab c" becomes "devices/ab%20c".
                var endpoint = _devicesEndpoint.TrimEnd('/') + "/" + Uri.EscapeDataString(jti);
                using (var response = await _httpClient.DeleteAsync(endpoint).ConfigureAwait(false))
                {
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // The body is parsed whatever the status, so a server error message can be
                    // shown to the user.
                    var result = string.IsNullOrWhiteSpace(json)
                        ? new AuthResultDto()
                        : ParseAuthResult(json) ?? new AuthResultDto();

                    // A failed status always forces IsSuccess to false. A success status leaves
                    // whatever flag the body or the default DTO gave.
                    if (!response.IsSuccessStatusCode)
                    {
                        result.IsSuccess = false;
                        if (string.IsNullOrWhiteSpace(result.Message))
                        {
                            result.Message = "Failed to remove device (status " + ((int)response.StatusCode) + ").";
                        }
                    }

                    return result;
                }
            }
            catch (TaskCanceledException)
            {
                return new AuthResultDto { IsSuccess = false, Message = "The request timed out. Please check your connection and try again." };
            }
            catch (Exception ex)
            {
                return BuildFailure(ex);
            }
        }

        /// <summary>
        /// Shared error wrapper for the auth POSTs: a timeout gives a fixed message, and any other
        /// exception is flattened by BuildFailure.
        /// </summary>
        private async Task<AuthResultDto> PostAsync<TRequest>(string endpoint, TRequest request)
        {
            try
            {
                return await PostCoreAsync(_httpClient, endpoint, request).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                return new AuthResultDto { IsSuccess = false, Message = "The request timed out. Please check your connection and try again." };
            }
            catch (Exception ex)
            {
                return BuildFailure(ex);
            }
        }

        /// <summary>
        /// Every exception is swallowed here, so callers cannot tell a network fault from an empty
        /// list.
        /// </summary>
        private async Task<IList<LookupItemDto>> GetLookupAsync<TRequest>(string endpoint, TRequest request, string defaultCollectionKey)
        {
            try
            {
                return await GetLookupCoreAsync(_httpClient, endpoint, request, defaultCollectionKey).ConfigureAwait(false);
            }
            catch
            {
                return new List<LookupItemDto>();
            }
        }

        /// <summary>
        /// Maps a POST response to a result. An empty body gives a status-based result, and a
        /// failed status on an empty body is also logged. A non-empty body is parsed, and a
        /// fallback message is added when the body gave none.
        /// </summary>
        private async Task<AuthResultDto> PostCoreAsync<TRequest>(HttpClient client, string endpoint, TRequest request)
        {
            using (var content = new StringContent(Serialize(request), Encoding.UTF8, "application/json"))
            using (var response = await client.PostAsync(endpoint, content).ConfigureAwait(false))
            {
                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(json))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        AppErrorLog.Log(
                            "Api",
                            "POST " + endpoint + " returned " + ((int)response.StatusCode) + " " + response.StatusCode + " with an empty body.");
                    }

                    return new AuthResultDto
                    {
                        IsSuccess = response.IsSuccessStatusCode,
                        Message = response.IsSuccessStatusCode ? "Request completed." : "The server returned an empty response."
                    };
                }

                var result = ParseAuthResult(json) ?? new AuthResultDto();
                if (!response.IsSuccessStatusCode)
                {
                    result.IsSuccess = false;
                    if (string.IsNullOrWhiteSpace(result.Message))
                    {
                        result.Message = "Request failed with status " + ((int)response.StatusCode) + ".";
                    }
                }
                else if (string.IsNullOrWhiteSpace(result.Message))
                {
                    result.Message = "Request completed successfully.";
                }

                return result;
            }
        }

        private async Task<IList<LookupItemDto>> GetLookupCoreAsync<TRequest>(HttpClient client, string endpoint, TRequest request, string defaultCollectionKey)
        {
            // The response is declared outside both branches so the single using block below
            // disposes it whether it came from GET or POST.
            HttpResponseMessage response;
            if (request == null)
            {
                response = await client.GetAsync(endpoint).ConfigureAwait(false);
            }
            else
            {
                // The request content is disposed once the POST has finished sending, while the
                // response stays open for reading.
                using (var content = new StringContent(Serialize(request), Encoding.UTF8, "application/json"))
                {
                    response = await client.PostAsync(endpoint, content).ConfigureAwait(false);
                }
            }

            using (response)
            {
                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Error statuses and blank bodies both give an empty list, so lookups never report
                // why they failed.
                if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(json))
                {
                    return new List<LookupItemDto>();
                }

                return ParseLookupItems(json, defaultCollectionKey);
            }
        }

        private static AuthResultDto BuildFailure(Exception ex)
        {
            return new AuthResultDto { IsSuccess = false, Message = "Unable to reach the server. Details: " + FlattenExceptionMessage(ex) };
        }

        /// <summary>
        /// Joins the messages of the exception chain with " -&gt; ", skipping blank inner messages;
        /// an outer "A" wrapping "B" gives "A -&gt; B".
        /// </summary>
        private static string FlattenExceptionMessage(Exception ex)
        {
            if (ex == null)
            {
                return "Unknown error.";
            }

            var builder = new StringBuilder(ex.Message ?? string.Empty);
            var inner = ex.InnerException;

            while (inner != null)
            {
                if (!string.IsNullOrWhiteSpace(inner.Message))
                {
                    if (builder.Length > 0)
                    {
                        builder.Append(" -> ");
                    }

                    builder.Append(inner.Message);
                }

                inner = inner.InnerException;
            }

            return builder.ToString();
        }

        private static string Serialize<T>(T value)
        {
            // The serializer is built from the static type T, not from the runtime type of value.
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static T Deserialize<T>(string json) where T : class
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return serializer.ReadObject(stream) as T;
            }
        }

        /// <summary>
        /// Converts a JavaScriptSerializer dictionary back to JSON text so
        /// DataContractJsonSerializer can map it onto T with its own member rules.
        /// </summary>
        private static T DeserializeFromObject<T>(object value) where T : class
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            var script = new JavaScriptSerializer();
            var json = script.Serialize(value);

            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return serializer.ReadObject(stream) as T;
            }
        }

        private static Dictionary<string, object> ParseRoot(string json)
        {
            var script = new JavaScriptSerializer();
            // Top-level arrays or scalars do not come back as a dictionary, so they give an empty
            // map and later lookups find nothing.
            return script.DeserializeObject(json) as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        private static AuthResultDto ParseAuthResult(string json)
        {
            var root = ParseRoot(json);
            // The typed pass runs first. The steps below only fill gaps from the loose map, except
            // "success", which overrides the typed value whenever it parses.
            var result = Deserialize<AuthResultDto>(json) ?? new AuthResultDto();
            if (root.Count == 0)
            {
                return result;
            }

            object tokenValue;
            // A top-level "token" is used only when the typed pass found no access token.
            if (string.IsNullOrWhiteSpace(result.AccessToken) && root.TryGetValue("token", out tokenValue))
            {
                result.AccessToken = Convert.ToString(tokenValue);
            }

            object messageValue;
            if (string.IsNullOrWhiteSpace(result.Message) && root.TryGetValue("message", out messageValue))
            {
                result.Message = Convert.ToString(messageValue);
            }

            object successValue;
            if (root.TryGetValue("success", out successValue) && successValue != null)
            {
                bool parsedSuccess;
                // Convert.ToString turns a JSON true into "True", which bool.TryParse accepts;
                // values such as 1 or "yes" leave IsSuccess unchanged.
                string text = Convert.ToString(successValue);
                if (bool.TryParse(text, out parsedSuccess))
                {
                    result.IsSuccess = parsedSuccess;
                }
            }

            object dataObject;
            // Token and session extraction need "data" to be a JSON object; a missing, null or
            // array "data" ends parsing here.
            if (!root.TryGetValue("data", out dataObject) || dataObject == null)
            {
                return result;
            }

            var dataMap = dataObject as Dictionary<string, object>;
            if (dataMap == null)
            {
                return result;
            }

            if (string.IsNullOrWhiteSpace(result.AccessToken))
            {
                object nestedToken;
                if (dataMap.TryGetValue("token", out nestedToken) && nestedToken != null)
                {
                    result.AccessToken = Convert.ToString(nestedToken);
                }
            }

            object userObject;
            // A "user" object inside "data" gives the session. Without one, the whole "data"
            // object is mapped, but only when the typed pass left Session null.
            if (dataMap.TryGetValue("user", out userObject) && userObject is Dictionary<string, object>)
            {
                result.Session = DeserializeFromObject<AuthSessionDto>(userObject);
            }
            else if (result.Session == null)
            {
                result.Session = DeserializeFromObject<AuthSessionDto>(dataMap);
            }

            return result;
        }

        private static IList<LookupItemDto> ParseLookupItems(string json, string defaultCollectionKey)
        {
            var script = new JavaScriptSerializer();
            var root = script.DeserializeObject(json) as Dictionary<string, object>;
            if (root == null)
            {
                return new List<LookupItemDto>();
            }

            object rawItems;
            // If the default key is missing, the fallback keys are tried in order. The first one
            // present sets rawItems through the out argument, so the branch body is empty. If none
            // match, rawItems ends up null.
            if (!root.TryGetValue(defaultCollectionKey, out rawItems))
            {
                if (root.TryGetValue("subjects", out rawItems) ||
                    root.TryGetValue("boards", out rawItems) ||
                    root.TryGetValue("mediums", out rawItems) ||
                    root.TryGetValue("standards", out rawItems) ||
                    root.TryGetValue("user_types", out rawItems))
                {
                }
            }

            // JavaScriptSerializer returns JSON arrays as object[], so anything else, including a
            // null value, yields an empty list.
            var list = rawItems as object[];
            if (list == null)
            {
                return new List<LookupItemDto>();
            }

            var items = new List<LookupItemDto>();
            for (var i = 0; i < list.Length; i++)
            {
                // Entries that are not JSON objects are skipped rather than failing the whole
                // list.
                var source = list[i] as Dictionary<string, object>;
                if (source == null)
                {
                    continue;
                }

                // Each field takes the first key present with a non-null value; for example
                // {"board_id":3,"board_name":"X"} gives Id "3", Name "X" and an empty Code.
                items.Add(new LookupItemDto
                {
                    Id = Read(source, "id", "board_id", "medium_id", "standard_id", "type_id"),
                    Name = Read(
                        source,
                        "name",
                        "type_name",
                        "board_name",
                        "medium_name",
                        "standard_name",
                        "type"),
                    Code = Read(source, "standard_code", "medium_code", "code")
                });
            }

            return items;
        }

        /// <summary>
        /// Returns an empty string, never null, when no key has a non-null value.
        /// </summary>
        private static string Read(IDictionary<string, object> source, params string[] keys)
        {
            for (var i = 0; i < keys.Length; i++)
            {
                object value;
                if (source.TryGetValue(keys[i], out value) && value != null)
                {
                    return Convert.ToString(value);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Null items are treated as having no digits, so they sort with the int.MaxValue group at
        /// the end.
        /// </summary>
        private static int CompareStandards(LookupItemDto left, LookupItemDto right)
        {
            var leftNumber = ExtractDigitsAsNumber(left == null ? null : left.Code, left == null ? null : left.Name);
            var rightNumber = ExtractDigitsAsNumber(right == null ? null : right.Code, right == null ? null : right.Name);
            return leftNumber.CompareTo(rightNumber);
        }

        private static int ExtractDigitsAsNumber(string code, string name)
        {
            // Code wins over name when it is not blank. Digits are collected from anywhere in the
            // string, so "Std 1A2" gives 12.
            var candidate = !string.IsNullOrWhiteSpace(code) ? code : (name ?? string.Empty);
            var builder = new StringBuilder();
            for (var i = 0; i < candidate.Length; i++)
            {
                if (char.IsDigit(candidate[i]))
                {
                    builder.Append(candidate[i]);
                }
            }

            int number;
            // A string with no digits, or digits beyond the int range, gives int.MaxValue, which
            // places that item after every numbered one.
            return int.TryParse(builder.ToString(), out number) ? number : int.MaxValue;
        }
    }
}
