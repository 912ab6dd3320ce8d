/*
 * Fetches a list from the subject-mistakes endpoint with an authenticated GET and maps it to
 * RelearnSubjectDto items. GetSubjectMistakesAsync builds the request through
 * BuildAuthorizedRequest, sends it, and hands the body to ExtractList. ExtractList looks for the
 * array at data or data.subjects before DeserializeFromObject converts each element. A 401 raises
 * ApiEvents.UnauthorizedResponseReceived, and that case and every other failure or exception
 * return an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Text;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using System.Runtime.Serialization.Json;

namespace QuameTec.Infrastructure.Api
{
    public sealed class RelearnApiClient : IRelearnApiClient
    {
        private readonly HttpClient _httpClient;
        private readonly IUserSessionStore _userSessionStore;
        private readonly string _subjectMistakesEndpoint;

        public RelearnApiClient(
            HttpClient httpClient,
            IUserSessionStore userSessionStore,
            string subjectMistakesEndpoint)
        {
            _httpClient = httpClient;
            _userSessionStore = userSessionStore;
            _subjectMistakesEndpoint = subjectMistakesEndpoint;
        }

        public async Task<IList<RelearnSubjectDto>> GetSubjectMistakesAsync()
        {
            try
            {
                using (HttpRequestMessage request = BuildAuthorizedRequest(HttpMethod.Get, _subjectMistakesEndpoint))
                using (HttpResponseMessage response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        ApiEvents.RaiseUnauthorized();
                        return new List<RelearnSubjectDto>();
                    }
                    if (!response.IsSuccessStatusCode) return new List<RelearnSubjectDto>();

                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Accepts {"data":[...]} or {"data":{"subjects":[...]}}, but not a reply
                    // without the data wrapper.
                    return ExtractList<RelearnSubjectDto>(json, "data", "subjects");
                }
            }
            catch
            {
                return new List<RelearnSubjectDto>();
            }
        }

        /// <summary>
        /// Follows the keys strictly in sequence from an object root and converts the first array
        /// reached. A non-object root, including a top-level array, gives an empty list. JSON that
        /// JavaScriptSerializer rejects throws to the caller's catch.
        /// </summary>
        private static IList<T> ExtractList<T>(string json, params string[] keys) where T : class
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> root = serializer.DeserializeObject(json) as Dictionary<string, object>;
            if (root == null) return new List<T>();

            object value = root;
            foreach (string key in keys)
            {
                if (!(value is Dictionary<string, object> dict)) break;
                // A missing key ends the walk, so {"subjects":[...]} without a data wrapper gives
                // an empty list, whereas ChapterTestApiClient's ExtractList would skip the missing
                // key.
                if (!dict.TryGetValue(key, out object next)) break;
                if (next is object[] arr)
                {
                    List<T> list = new List<T>();
                    foreach (object item in arr)
                    {
                        T loaded = DeserializeFromObject<T>(item);
                        // Conversion errors are not caught here; they reach the catch in
                        // GetSubjectMistakesAsync, which discards the whole list.
                        if (loaded != null) list.Add(loaded);
                    }
                    return list;
                }
                value = next;
            }

            return new List<T>();
        }

        /// <summary>
        /// Serializes the value back to JSON text and reads it with DataContractJsonSerializer, so
        /// T's declared member names decide which keys bind.
        /// </summary>
        private static T DeserializeFromObject<T>(object value) where T : class
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            string json = js.Serialize(value);
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return serializer.ReadObject(stream) as T;
        }

        /// <summary>
        /// Adds the bearer header only for a session with a non-blank token, and sets JSON content
        /// only when a body is given.
        /// </summary>
        private HttpRequestMessage BuildAuthorizedRequest(HttpMethod method, string endpoint, string jsonBody = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(method, endpoint);
            AuthResultDto session = _userSessionStore.Load();
            if (session != null && !string.IsNullOrWhiteSpace(session.AccessToken))
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", session.AccessToken);
            if (jsonBody != null)
                request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            return request;
        }
    }
}
