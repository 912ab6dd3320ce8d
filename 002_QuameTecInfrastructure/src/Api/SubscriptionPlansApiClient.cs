/*
 * Fetches the plan list from the configured endpoint with an authenticated GET and maps it to
 * SubscriptionPlanDto items. GetPlansAsync attaches the stored bearer token, sends the request,
 * and passes the body to ExtractList. ExtractList looks for the array along data, plans and items,
 * and falls back to a bare top-level array. A 401 raises ApiEvents.UnauthorizedResponseReceived,
 * and that case and every other failure or exception return an empty list.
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
    public sealed class SubscriptionPlansApiClient : ISubscriptionPlansApiClient
    {
        private readonly HttpClient _httpClient;
        private readonly IUserSessionStore _userSessionStore;
        private readonly string _plansEndpoint;

        public SubscriptionPlansApiClient(
            HttpClient httpClient,
            IUserSessionStore userSessionStore,
            string plansEndpoint)
        {
            _httpClient = httpClient;
            _userSessionStore = userSessionStore;
            _plansEndpoint = plansEndpoint;
        }

        /// <summary>
        /// The returned list is never null: each failure branch and the catch build a new empty
        /// list.
        /// </summary>
        public async Task<IList<SubscriptionPlanDto>> GetPlansAsync()
        {
            try
            {
                using (HttpRequestMessage request = BuildAuthorizedRequest())
                using (HttpResponseMessage response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        ApiEvents.RaiseUnauthorized();
                        return new List<SubscriptionPlanDto>();
                    }
                    if (!response.IsSuccessStatusCode) return new List<SubscriptionPlanDto>();

                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return ExtractList<SubscriptionPlanDto>(json, "data", "plans", "items");
                }
            }
            catch
            {
                return new List<SubscriptionPlanDto>();
            }
        }

        /// <summary>
        /// GET with no body. The Authorization header is added only when the loaded session has a
        /// non-blank access token.
        /// </summary>
        private HttpRequestMessage BuildAuthorizedRequest()
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, _plansEndpoint);
            AuthResultDto session = _userSessionStore.Load();
            if (session != null && !string.IsNullOrWhiteSpace(session.AccessToken))
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", session.AccessToken);
            return request;
        }

        /// <summary>
        /// First walks the keys from an object root, then falls back to a top-level array. For
        /// example, {"data":{"plans":[...]}} and [{...},{...}] both succeed, while {"plans":[...]}
        /// fails because the missing data key ends the walk.
        /// </summary>
        private static IList<T> ExtractList<T>(string json, params string[] keys) where T : class
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> root = serializer.DeserializeObject(json) as Dictionary<string, object>;
            // A non-object root is swapped for an empty dictionary so the key walk below finds
            // nothing and falls through to the array check.
            if (root == null) root = new Dictionary<string, object>();

            object value = root;
            foreach (string key in keys)
            {
                if (!(value is Dictionary<string, object> dict)) break;
                // A missing key ends the walk instead of trying later keys at the same level.
                if (!dict.TryGetValue(key, out object next)) break;
                if (next is object[] arr)
                {
                    List<T> list = new List<T>();
                    foreach (object item in arr)
                    {
                        T loaded = DeserializeFromObject<T>(item);
                        if (loaded != null) list.Add(loaded);
                    }
                    return list;
                }
                value = next;
            }

            // The body is parsed a second time so a top-level array is still accepted. For an
            // object root this cast yields null and the result is empty.
            object[] rootArr = serializer.DeserializeObject(json) as object[];
            if (rootArr != null)
            {
                List<T> list = new List<T>();
                foreach (object item in rootArr)
                {
                    T loaded = DeserializeFromObject<T>(item);
                    if (loaded != null) list.Add(loaded);
                }
                return list;
            }

            return new List<T>();
        }

        /// <summary>
        /// Round-trips the value through JSON text so DataContractJsonSerializer can bind it to T's
        /// declared members. Any read error propagates to GetPlansAsync's catch.
        /// </summary>
        private static T DeserializeFromObject<T>(object value) where T : class
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            string json = js.Serialize(value);
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return serializer.ReadObject(stream) as T;
        }
    }
}
