/*
 * Fetches bookmarks with an authenticated GET and turns a loosely shaped JSON reply into a list of
 * BookmarkItemDto. GetBookmarksAsync builds the request with the stored bearer token and passes
 * the body to ExtractBookmarks. ExtractBookmarks accepts either a top-level array or an object
 * holding one under a known key, which FindArray searches for a few levels deep. Each element is
 * mapped onto a fixed set of snake_case fields by NormalizeFields and Pick, then round-tripped
 * through JSON into the DTO. A 401, any other non-success status, bad JSON or an exception all
 * yield an empty list rather than null, and a 401 also raises
 * ApiEvents.UnauthorizedResponseReceived.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using System.Runtime.Serialization.Json;

namespace QuameTec.Infrastructure.Api
{
    public sealed class BookmarkApiClient : IBookmarkApiClient
    {
        /// <summary>
        /// Candidate property names that may hold the bookmark array, tried in this order at each
        /// level. FindArray also descends into objects stored under these names before it tries any
        /// other property.
        /// </summary>
        private static readonly string[] _arrayKeys =
        {
            "bookmarks", "items", "data", "bookmark_list", "list", "result", "results", "records", "chapters"
        };

        private readonly HttpClient _httpClient;
        private readonly IUserSessionStore _userSessionStore;
        private readonly string _bookmarksEndpoint;

        public BookmarkApiClient(
            HttpClient httpClient,
            IUserSessionStore userSessionStore,
            string bookmarksEndpoint)
        {
            _httpClient = httpClient;
            _userSessionStore = userSessionStore;
            _bookmarksEndpoint = bookmarksEndpoint;
        }

        public async Task<IList<BookmarkItemDto>> GetBookmarksAsync()
        {
            try
            {
                using (HttpRequestMessage request = BuildAuthorizedRequest())
                using (HttpResponseMessage response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                {
                    // Subscribers to ApiEvents are notified first, and the caller then gets the
                    // same empty list as for a reply that has no bookmarks.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        ApiEvents.RaiseUnauthorized();
                        return new List<BookmarkItemDto>();
                    }
                    if (!response.IsSuccessStatusCode) return new List<BookmarkItemDto>();

                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return ExtractBookmarks(json);
                }
            }
            catch
            {
                // Catches anything thrown while sending or converting, including errors from
                // DeserializeFromObject and from NormalizeFields, and turns it into an empty list.
                return new List<BookmarkItemDto>();
            }
        }

        /// <summary>
        /// The session is loaded on every call, so the token current at send time is used. The
        /// Authorization header is added only when a session exists and its access token is not
        /// blank; otherwise the GET goes out without it.
        /// </summary>
        private HttpRequestMessage BuildAuthorizedRequest()
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, _bookmarksEndpoint);
            AuthResultDto session = _userSessionStore.Load();
            if (session != null && !string.IsNullOrWhiteSpace(session.AccessToken))
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", session.AccessToken);
            return request;
        }

        private static IList<BookmarkItemDto> ExtractBookmarks(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new List<BookmarkItemDto>();

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            object rootObj;
            try
            {
                // Malformed JSON counts as no bookmarks rather than an error.
                rootObj = serializer.DeserializeObject(json);
            }
            catch
            {
                return new List<BookmarkItemDto>();
            }

            // A bare array such as [{...},{...}] is converted directly, with no key search.
            if (rootObj is object[] arr)
                return DeserializeBookmarkArray(arr);

            if (rootObj is Dictionary<string, object> root)
            {
                // With depthLeft 3 the search covers the root and up to three nested object
                // levels. For example, {"data":{"result":{"items":[...]}}} is found two levels
                // down.
                object[] found = FindArray(root, depthLeft: 3);
                return found == null ? new List<BookmarkItemDto>() : DeserializeBookmarkArray(found);
            }

            return new List<BookmarkItemDto>();
        }

        /// <summary>
        /// Searches in three passes and returns the first match, or null. First it checks every
        /// known key at this level for an array. Then it recurses into known keys that hold
        /// objects. Only after that does it recurse into any other object-valued property.
        /// </summary>
        private static object[] FindArray(Dictionary<string, object> dict, int depthLeft)
        {
            if (dict == null || depthLeft < 0) return null;

            foreach (string key in _arrayKeys)
            {
                // A known key holding an object instead of an array is skipped here and revisited
                // by the recursive passes below.
                if (!dict.TryGetValue(key, out object value) || value == null) continue;
                if (value is object[] arr) return arr;
            }

            // At depth 0 only this level's known keys are checked, so recursion stops here.
            if (depthLeft == 0) return null;

            foreach (string key in _arrayKeys)
            {
                if (!dict.TryGetValue(key, out object value) || value == null) continue;
                if (!(value is Dictionary<string, object> child)) continue;
                object[] found = FindArray(child, depthLeft - 1);
                if (found != null) return found;
            }

            // Fallback over every property, so an array under an unknown wrapper is still found.
            // For example, in {"payload":{"items":[...]}} the array turns up when this pass
            // recurses into payload.
            foreach (KeyValuePair<string, object> kv in dict)
            {
                if (!(kv.Value is Dictionary<string, object> child)) continue;
                object[] found = FindArray(child, depthLeft - 1);
                if (found != null) return found;
            }

            return null;
        }

        /// <summary>
        /// Elements that are not JSON objects are skipped. Each object is normalized and converted,
        /// and the result is kept only if it yields a non-blank ChapterId.
        /// </summary>
        private static IList<BookmarkItemDto> DeserializeBookmarkArray(object[] array)
        {
            List<BookmarkItemDto> list = new List<BookmarkItemDto>();
            foreach (object item in array)
            {
                if (!(item is Dictionary<string, object> raw)) continue;

                Dictionary<string, object> normalized = NormalizeFields(raw);
                BookmarkItemDto dto = DeserializeFromObject<BookmarkItemDto>(normalized);
                if (dto != null && !string.IsNullOrWhiteSpace(dto.ChapterId))
                    list.Add(dto);
            }
            return list;
        }

        /// <summary>
        /// Maps varied spellings onto five fixed keys and drops every other field; a field found
        /// under none of its spellings becomes null.
        /// </summary>
        private static Dictionary<string, object> NormalizeFields(Dictionary<string, object> raw)
        {
            // The copy makes lookups case-insensitive, so "ChapterID" matches "chapter_id". If raw
            // holds two keys that differ only by case, this constructor throws, and the catch in
            // GetBookmarksAsync returns an empty list.
            Dictionary<string, object> ci = new Dictionary<string, object>(raw, StringComparer.OrdinalIgnoreCase);
            Dictionary<string, object> normalized = new Dictionary<string, object>();

            // List order sets priority. For example, {"id":7,"chapter_id":12} yields chapter_id
            // 12, because the generic "id" or "bookmark_id" is used only when no chapter-specific
            // key has a value.
            normalized["chapter_id"] = Pick(ci, "chapter_id", "chapterId", "chapter_Id", "id", "bookmark_id");
            normalized["chapter_name"] = Pick(ci, "chapter_name", "chapterName", "chapter", "name", "title");
            normalized["subject_name"] = Pick(ci, "subject_name", "subjectName", "subject");
            normalized["topic_id"] = Pick(ci, "topic_id", "topicId");
            normalized["topic_name"] = Pick(ci, "topic_name", "topicName", "topic");

            return normalized;
        }

        /// <summary>
        /// Returns the value of the first listed key that is present and non-null, skipping
        /// whitespace-only strings. Numbers and other types are returned unchanged, and null is
        /// returned when no key qualifies.
        /// </summary>
        private static object Pick(Dictionary<string, object> ci, params string[] keys)
        {
            foreach (string key in keys)
            {
                if (ci.TryGetValue(key, out object value) && value != null)
                {
                    if (value is string s && string.IsNullOrWhiteSpace(s)) continue;
                    return value;
                }
            }
            return null;
        }

        /// <summary>
        /// Round-trips through JSON: JavaScriptSerializer writes the value back to text, and
        /// DataContractJsonSerializer reads that text into T. The member names T declares for
        /// serialization therefore decide which keys bind.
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
