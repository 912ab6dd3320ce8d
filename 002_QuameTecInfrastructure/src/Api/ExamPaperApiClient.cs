/*
 * Fetches the exam paper list from a remote endpoint and reports a paper view, adding the
 * session's bearer token when one is stored. Responses are parsed into loose dictionaries with
 * JavaScriptSerializer, and each item of the "data" array is converted to ExamPaperDto through
 * DataContractJsonSerializer. Both public methods catch every exception, so callers get an empty
 * list or false instead of an error.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Web.Script.Serialization;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;

namespace QuameTec.Infrastructure.Api
{
    public sealed class ExamPaperApiClient : IExamPaperApiClient
    {
        private readonly HttpClient _httpClient;
        private readonly IUserSessionStore _userSessionStore;
        private readonly string _papersEndpoint;
        private readonly string _updateViewCountEndpoint;

        public ExamPaperApiClient(
            HttpClient httpClient,
            IUserSessionStore userSessionStore,
            string papersEndpoint,
            string updateViewCountEndpoint)
        {
            _httpClient = httpClient;
            _userSessionStore = userSessionStore;
            _papersEndpoint = papersEndpoint;
            _updateViewCountEndpoint = updateViewCountEndpoint;
        }

        public async Task<IList<ExamPaperDto>> GetExamPapersAsync()
        {
            try
            {
                using (var request = BuildAuthorizedRequest(HttpMethod.Get, _papersEndpoint))
                using (var response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                {
                    // A 401 raises the shared unauthorized event and, like any other non-2xx,
                    // returns an empty list; the body is read only after a success status.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        ApiEvents.RaiseUnauthorized();
                        return new List<ExamPaperDto>();
                    }
                    if (!response.IsSuccessStatusCode) return new List<ExamPaperDto>();

                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var root = ParseRoot(json);

                    // Papers must sit in a top-level "data" array; missing, null or non-array data
                    // gives an empty list.
                    if (!root.TryGetValue("data", out var data) || data == null) return new List<ExamPaperDto>();
                    var array = data as object[];
                    if (array == null) return new List<ExamPaperDto>();
                    var list = new List<ExamPaperDto>();
                    // Items that convert to null are skipped, but an exception while converting
                    // one item drops into the catch and empties the whole list.
                    for (var i = 0; i < array.Length; i++)
                    {
                        var item = DeserializeFromObject<ExamPaperDto>(array[i]);
                        if (item != null) list.Add(item);
                    }
                    return list;
                }
            }
            catch
            {
                return new List<ExamPaperDto>();
            }
        }

        /// <summary>
        /// Posts {"paper_id": paperId} and returns true only for a 2xx status. The response body is
        /// never read, a 401 does not raise the unauthorized event here, and any exception returns
        /// false.
        /// </summary>
        public async Task<bool> UpdateViewCountAsync(string paperId)
        {
            try
            {
                var body = new Dictionary<string, object>
                {
                    { "paper_id", paperId }
                };
                var serializer = new JavaScriptSerializer();
                var jsonBody = serializer.Serialize(body);

                using (var request = BuildAuthorizedRequest(HttpMethod.Post, _updateViewCountEndpoint))
                {
                    request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                    using (var response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                    {
                        return response.IsSuccessStatusCode;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Loads the session for every request; a missing session or a blank token sends no
        /// Authorization header.
        /// </summary>
        private HttpRequestMessage BuildAuthorizedRequest(HttpMethod method, string endpoint)
        {
            var request = new HttpRequestMessage(method, endpoint);
            var session = _userSessionStore.Load();
            if (session != null && !string.IsNullOrWhiteSpace(session.AccessToken))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
            return request;
        }
        
        /// <summary>
        /// Non-object JSON, such as a top-level array, yields an empty dictionary, which
        /// GetExamPapersAsync then treats as having no papers.
        /// </summary>
        private static Dictionary<string, object> ParseRoot(string json)
        {
            var serializer = new JavaScriptSerializer();
            return serializer.DeserializeObject(json) as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// Round-trips one item through JSON text so DataContractJsonSerializer can apply
        /// ExamPaperDto's data-contract mapping.
        /// </summary>
        private static T DeserializeFromObject<T>(object value) where T : class
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            var js = new JavaScriptSerializer();
            var json = js.Serialize(value);
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return serializer.ReadObject(stream) as T;
        }
    }
}
