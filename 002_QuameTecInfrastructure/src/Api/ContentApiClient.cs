/*
 * Wraps a remote content API for subjects, chapters, lesson items, video progress and bookmarks,
 * turning loosely shaped JSON replies into DTO lists. Every call builds its request through
 * BuildAuthorizedRequest, which attaches the current session's bearer token and a JSON body.
 * Replies are parsed with JavaScriptSerializer into dictionaries, searched under several candidate
 * keys for the item array, then re-serialized item by item and read into DTOs with
 * DataContractJsonSerializer before the Normalize helpers trim and fill in text fields. Chapter
 * lookup chains three endpoint styles until one yields chapters, and bookmark removal tries two
 * request styles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;

namespace QuameTec.Infrastructure.Api
{
    /// <summary>
    /// Holds no mutable state beyond the injected client, session store and endpoint strings, so
    /// each public method is independent and the session is reread per request.
    /// </summary>
    public sealed class ContentApiClient : IContentApiClient
    {
        private readonly HttpClient _httpClient;
        private readonly IUserSessionStore _userSessionStore;
        /// <summary>
        /// Endpoint strings are used exactly as given when building requests; whether they resolve
        /// as relative or absolute depends on the injected HttpClient.
        /// </summary>
        private readonly string _subjectsEndpoint;
        private readonly string _chaptersEndpoint;
        /// <summary>
        /// May be blank, in which case both legacy chapter lookups reuse _chaptersEndpoint instead.
        /// </summary>
        private readonly string _legacyChaptersEndpoint;
        private readonly string _lessonEndpoint;
        private readonly string _videoProgressEndpoint;
        private readonly string _bookmarkEndpoint;

        /// <summary>
        /// Stores its arguments without validation; a null client or session store only surfaces on
        /// the first request.
        /// </summary>
        public ContentApiClient(
            HttpClient httpClient,
            IUserSessionStore userSessionStore,
            string subjectsEndpoint,
            string chaptersEndpoint,
            string legacyChaptersEndpoint,
            string lessonEndpoint,
            string videoProgressEndpoint,
            string bookmarkEndpoint)
        {
            _httpClient = httpClient;
            _userSessionStore = userSessionStore;
            _subjectsEndpoint = subjectsEndpoint;
            _chaptersEndpoint = chaptersEndpoint;
            _legacyChaptersEndpoint = legacyChaptersEndpoint;
            _lessonEndpoint = lessonEndpoint;
            _videoProgressEndpoint = videoProgressEndpoint;
            _bookmarkEndpoint = bookmarkEndpoint;
        }

        public Task<IList<SubjectDto>> GetSubjectsAsync()
        {
            return GetSubjectListAsync(_httpClient);
        }

        /// <summary>
        /// A blank subject id returns an empty list with no network call. Otherwise it tries three
        /// lookups in turn and returns the first that yields chapters, so a maintainer adding a
        /// fourth source should add it after these and keep the early returns.
        /// </summary>
        public async Task<ChapterResponseDto> GetChaptersAsync(string subjectId)
        {
            if (string.IsNullOrWhiteSpace(subjectId))
            {
                return new ChapterResponseDto { Chapters = new List<ChapterDto>() };
            }

            // The same body object is reused by the third, POST-based fallback.
            var request = new LookupRequestDto { SubjectId = subjectId };
            var response = await GetChapterListAsync(_httpClient, request).ConfigureAwait(false);
            if (response.Chapters.Count > 0)
            {
                return response;
            }

            // Second attempt: a GET with the subject id as a URL path segment; totals are only
            // ever filled by the first attempt, so they stay zero from here on.
            var legacyChapters = await GetLegacyChapterListAsync(_httpClient, subjectId).ConfigureAwait(false);
            if (legacyChapters.Count > 0)
            {
                return new ChapterResponseDto { Chapters = legacyChapters };
            }

            // Last attempt: POST the same body to the legacy endpoint; its result is returned even
            // when empty.
            var fallbackChapters = await GetLegacyChapterListByPostAsync(_httpClient, request).ConfigureAwait(false);
            return new ChapterResponseDto { Chapters = fallbackChapters };
        }

        public Task<IList<ContentItemDto>> GetContentAsync(string chapterId)
        {
            // The keys are tried in this order against the top-level object, so a reply carrying
            // both "data" and "lessons" is read from "data"; ContentItemDto results are also
            // normalized inside GetListAsync.
            return GetListAsync<ContentItemDto>(_httpClient, HttpMethod.Post, _lessonEndpoint, new LookupRequestDto { ChapterId = chapterId }, "data", "lessons", "lesson", "topics", "topic", "items", "videos", "list");
        }

        /// <summary>
        /// Any exception, including network failure or a serialization error, is reported as false;
        /// a 401 here does not raise the unauthorized event.
        /// </summary>
        public async Task<bool> UpdateVideoProgressAsync(VideoProgressUpdateRequestDto request)
        {
            try
            {
                return await PostForSuccessAsync(_httpClient, _videoProgressEndpoint, request).ConfigureAwait(false);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends the chapter id as a JSON body; a 401 raises the unauthorized event and returns
        /// false, and exceptions also become false.
        /// </summary>
        public async Task<bool> AddBookmarkAsync(string chapterId)
        {
            try
            {
                using (var req = BuildAuthorizedRequest(HttpMethod.Post, _bookmarkEndpoint, new LookupRequestDto { ChapterId = chapterId }))
                using (var resp = await _httpClient.SendAsync(req).ConfigureAwait(false))
                {
                    if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        ApiEvents.RaiseUnauthorized();
                        return false;
                    }
                    return resp.IsSuccessStatusCode;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries a DELETE with the chapter id in the path first; if that throws or returns a
        /// non-success status other than 401, it retries as a DELETE with a JSON body. A 401 on
        /// either attempt stops immediately.
        /// </summary>
        public async Task<bool> RemoveBookmarkAsync(string chapterId)
        {
            try
            {
                // For example "api/bookmarks/" and "ch 1" become "api/bookmarks/ch%201".
                var urlEndpoint = AppendPathSegment(_bookmarkEndpoint, chapterId);
                using (var req = BuildAuthorizedRequest(HttpMethod.Delete, urlEndpoint, null))
                using (var resp = await _httpClient.SendAsync(req).ConfigureAwait(false))
                {
                    if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        ApiEvents.RaiseUnauthorized();
                        return false;
                    }
                    if (resp.IsSuccessStatusCode) return true;
                }
            }
            catch { }
            // Reached after a non-success status or any exception from the first attempt, since
            // the empty catch swallows errors there.
            try
            {
                using (var req = BuildAuthorizedRequest(HttpMethod.Delete, _bookmarkEndpoint, new LookupRequestDto { ChapterId = chapterId }))
                using (var resp = await _httpClient.SendAsync(req).ConfigureAwait(false))
                {
                    if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        ApiEvents.RaiseUnauthorized();
                        return false;
                    }
                    return resp.IsSuccessStatusCode;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only a 401 raises the unauthorized event; other error statuses give an empty list.
        /// Malformed JSON makes the deserializer throw, and that exception reaches the caller.
        /// </summary>
        private async Task<IList<SubjectDto>> GetSubjectListAsync(HttpClient client)
        {
            using (var httpRequest = BuildAuthorizedRequest(HttpMethod.Get, _subjectsEndpoint, null))
            using (var response = await client.SendAsync(httpRequest).ConfigureAwait(false))
            {
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    ApiEvents.RaiseUnauthorized();
                    return new List<SubjectDto>();
                }
                if (!response.IsSuccessStatusCode) return new List<SubjectDto>();
                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A top-level JSON array comes back wrapped under "$root", which the last lookup
                // below relies on.
                var root = ParseRoot(json);
                object data;
                // Shapes are tried in order: data as array, data.subjects, top-level subjects,
                // then a bare array; the first match wins even if later ones also exist.
                if (root.TryGetValue("data", out data) && data is object[]) return DeserializeList<SubjectDto>(data as object[]);
                var dataDict = data as Dictionary<string, object>;
                if (dataDict != null)
                {
                    object subjects;
                    if (dataDict.TryGetValue("subjects", out subjects) && subjects is object[]) return DeserializeList<SubjectDto>(subjects as object[]);
                }
                object rootSubjects;
                if (root.TryGetValue("subjects", out rootSubjects) && rootSubjects is object[]) return DeserializeList<SubjectDto>(rootSubjects as object[]);
                object rootArray;
                if (root.TryGetValue("$root", out rootArray) && rootArray is object[]) return DeserializeList<SubjectDto>(rootArray as object[]);
                return new List<SubjectDto>();
            }
        }

        /// <summary>
        /// Unlike the legacy lookups it checks for 401 and reads the "totals" block alongside the
        /// chapters.
        /// </summary>
        private async Task<ChapterResponseDto> GetChapterListAsync(HttpClient client, LookupRequestDto request)
        {
            using (var httpRequest = BuildAuthorizedRequest(HttpMethod.Post, _chaptersEndpoint, request))
            using (var response = await client.SendAsync(httpRequest).ConfigureAwait(false))
            {
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    ApiEvents.RaiseUnauthorized();
                    return new ChapterResponseDto { Chapters = new List<ChapterDto>() };
                }
                if (!response.IsSuccessStatusCode)
                {
                    return new ChapterResponseDto { Chapters = new List<ChapterDto>() };
                }

                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var root = ParseRoot(json);
                // A "success" flag of false or 0 yields an empty list even with a 2xx status,
                // which makes GetChaptersAsync move on to the legacy lookups.
                if (!IsSuccessfulResponse(root))
                {
                    return new ChapterResponseDto { Chapters = new List<ChapterDto>() };
                }

                object data;
                // With no "data" key the chapter array is searched for in the root alone.
                if (!root.TryGetValue("data", out data) || data == null)
                {
                    return new ChapterResponseDto { Chapters = NormalizeChapters(DeserializeChapterList(root, null)) };
                }

                var chapters = NormalizeChapters(DeserializeChapterList(root, data));
                // Totals come back as a three-element array in the fixed order lessons, exercises,
                // tests; a missing or non-object block gives zeros.
                var totals = ExtractTotals(data as Dictionary<string, object>);
                return new ChapterResponseDto
                {
                    Chapters = chapters,
                    TotalLessons = totals[0],
                    TotalExercises = totals[1],
                    TotalTests = totals[2]
                };
            }
        }

        /// <summary>
        /// Always returns exactly three counts, so the indexes used by GetChapterListAsync stay
        /// valid.
        /// </summary>
        private static int[] ExtractTotals(Dictionary<string, object> data)
        {
            if (data == null) return new[] { 0, 0, 0 };
            object totalsValue;
            if (!data.TryGetValue("totals", out totalsValue)) return new[] { 0, 0, 0 };
            var totals = totalsValue as Dictionary<string, object>;
            if (totals == null) return new[] { 0, 0, 0 };
            return new[]
            {
                ParseRawCount(totals, "total_lessons"),
                ParseRawCount(totals, "total_exercises"),
                ParseRawCount(totals, "total_tests")
            };
        }

        /// <summary>
        /// Parses through ToString so both JSON numbers and numeric strings are accepted: 12 or
        /// "12" give 12, while 12.5, "abc" or a missing key give 0.
        /// </summary>
        private static int ParseRawCount(Dictionary<string, object> dict, string key)
        {
            object val;
            if (!dict.TryGetValue(key, out val) || val == null) return 0;
            int result;
            return int.TryParse(val.ToString(), out result) ? result : 0;
        }

        /// <summary>
        /// Non-success statuses, including 401, just yield an empty list so the caller can fall
        /// through to the next attempt.
        /// </summary>
        private async Task<IList<ChapterDto>> GetLegacyChapterListAsync(HttpClient client, string subjectId)
        {
            // For subject "s 1" and legacy endpoint "api/chapters" the request goes to
            // "api/chapters/s%201".
            var endpoint = string.IsNullOrWhiteSpace(_legacyChaptersEndpoint)
                ? AppendPathSegment(_chaptersEndpoint, subjectId)
                : AppendPathSegment(_legacyChaptersEndpoint, subjectId);

            using (var httpRequest = BuildAuthorizedRequest(HttpMethod.Get, endpoint, null))
            using (var response = await client.SendAsync(httpRequest).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    return new List<ChapterDto>();
                }

                return await ReadChaptersFromResponseAsync(response).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Posts the same LookupRequestDto as the first attempt, only to the legacy endpoint when
        /// one is configured.
        /// </summary>
        private async Task<IList<ChapterDto>> GetLegacyChapterListByPostAsync(HttpClient client, LookupRequestDto request)
        {
            var endpoint = string.IsNullOrWhiteSpace(_legacyChaptersEndpoint)
                ? _chaptersEndpoint
                : _legacyChaptersEndpoint;

            using (var httpRequest = BuildAuthorizedRequest(HttpMethod.Post, endpoint, request))
            using (var response = await client.SendAsync(httpRequest).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    return new List<ChapterDto>();
                }

                return await ReadChaptersFromResponseAsync(response).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Shared fetch-and-extract path: any non-success status or a false "success" flag gives an
        /// empty list; the collectionKeys are searched in order by ExtractObjectArray.
        /// </summary>
        private async Task<IList<T>> GetListAsync<T>(HttpClient client, HttpMethod method, string endpoint, object body, params string[] collectionKeys)
            where T : class
        {
            using (var request = BuildAuthorizedRequest(method, endpoint, body))
            using (var response = await client.SendAsync(request).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    return new List<T>();
                }

                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var root = ParseRoot(json);
                if (!IsSuccessfulResponse(root))
                {
                    return new List<T>();
                }

                var items = ExtractObjectArray(root, collectionKeys);
                IList<T> list = DeserializeList<T>(items);
                
                // Only ContentItemDto lists get field cleanup; the double cast through object lets
                // a concrete list be returned as IList<T>.
                if (typeof(T) == typeof(ContentItemDto))
                {
                    return (IList<T>)(object)NormalizeContentItems(list.Cast<ContentItemDto>());
                }

                return list;
            }
        }

        /// <summary>
        /// Success depends only on the HTTP status; the response body is not read.
        /// </summary>
        private async Task<bool> PostForSuccessAsync(HttpClient client, string endpoint, object body)
        {
            using (var request = BuildAuthorizedRequest(HttpMethod.Post, endpoint, body))
            using (var response = await client.SendAsync(request).ConfigureAwait(false))
            {
                return response.IsSuccessStatusCode;
            }
        }

        /// <summary>
        /// Callers own the returned message and dispose it with using. The bearer header is added
        /// only when a session exists with a non-blank token, so an unauthenticated call still goes
        /// out without it.
        /// </summary>
        private HttpRequestMessage BuildAuthorizedRequest(HttpMethod method, string endpoint, object body)
        {
            var request = new HttpRequestMessage(method, endpoint);
            // Loaded on every request, so a token saved or cleared elsewhere takes effect on the
            // next call.
            var session = _userSessionStore.Load();
            if (session != null && !string.IsNullOrWhiteSpace(session.AccessToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
            }

            // A null body leaves the request without content, as the GET and path-based DELETE
            // calls need.
            if (body != null)
            {
                request.Content = new StringContent(Serialize(body), Encoding.UTF8, "application/json");
            }

            return request;
        }

        /// <summary>
        /// Serializes by the runtime type, so DataContract member names decide the JSON field names
        /// sent.
        /// </summary>
        private static string Serialize(object value)
        {
            var serializer = new DataContractJsonSerializer(value.GetType());
            using (var stream = new System.IO.MemoryStream())
            {
                serializer.WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Items that fail the type check in DeserializeFromObject come back null and are dropped,
        /// so the result can be shorter than the input.
        /// </summary>
        private static IList<T> DeserializeList<T>(object[] array) where T : class
        {
            if (array == null)
            {
                return new List<T>();
            }

            var list = new List<T>();
            for (int i = 0; i < array.Length; i++)
            {
                var item = DeserializeFromObject<T>(array[i]);
                if (item != null)
                {
                    list.Add(item);
                }
            }

            return list;
        }

        /// <summary>
        /// Round-trips one parsed element: JavaScriptSerializer writes the dictionary back to JSON,
        /// then DataContractJsonSerializer reads it as T, so the DTO's data-contract names decide
        /// which fields map. A new serializer is built for each item.
        /// </summary>
        private static T DeserializeFromObject<T>(object value) where T : class
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            var serializerObj = new JavaScriptSerializer();
            var json = serializerObj.Serialize(value);
            using (var stream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return serializer.ReadObject(stream) as T;
            }
        }

        /// <summary>
        /// A JSON object is returned as is; a top-level array is wrapped under "$root"; any other
        /// value such as a number or null gives an empty dictionary, which IsSuccessfulResponse
        /// treats as success.
        /// </summary>
        private static Dictionary<string, object> ParseRoot(string json)
        {
            var serializer = new JavaScriptSerializer();
            var value = serializer.DeserializeObject(json);
            var dictionary = value as Dictionary<string, object>;
            if (dictionary != null) return dictionary;
            var rootArray = value as object[];
            if (rootArray != null)
            {
                var wrapped = new Dictionary<string, object>();
                wrapped["$root"] = rootArray;
                return wrapped;
            }
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Count fields in chapter elements that are converted to strings before deserialization.
        /// </summary>
        private static readonly string[] _chapterCountKeys = new[] { "total_topics", "total_exercises", "total_tests" };

        /// <summary>
        /// Rewrites non-string values of the listed keys in place, so a numeric 5 becomes "5"; the
        /// parsed dictionaries are changed, and elements that are not objects are skipped.
        /// </summary>
        private static void StringifyNumericFields(object[] array, string[] keys)
        {
            if (array == null) return;
            foreach (var element in array)
            {
                var dict = element as Dictionary<string, object>;
                if (dict == null) continue;
                foreach (var key in keys)
                {
                    object val;
                    if (dict.TryGetValue(key, out val) && val != null && !(val is string))
                        dict[key] = val.ToString();
                }
            }
        }

        /// <summary>
        /// Searches for the chapter array from most to least specific: "data" itself or its known
        /// keys, then root keys including a bare array, then any key containing "chapter" at any
        /// depth in root and then in data. A null result ends as an empty list.
        /// </summary>
        private static IList<ChapterDto> DeserializeChapterList(Dictionary<string, object> root, object data)
        {
            // When data is already an array it is returned directly; otherwise its own keys are
            // tried in order.
            var array = ExtractObjectArray(data, "chapters", "chapter", "items", "list", "data");
            if (array == null)
            {
                array = ExtractObjectArray(root, "$root", "chapters", "chapter", "data", "items", "list");
            }

            if (array == null)
            {
                var dataDictionary = data as Dictionary<string, object>;
                if (dataDictionary != null)
                {
                    array = ExtractObjectArray(dataDictionary, "chapters", "chapter", "items", "list");
                }
            }

            if (array == null)
            {
                // Last-resort search, so a reply such as {"result": {"subjectChapters": [...]}} is
                // still found.
                array = FindFirstArrayByLikelyKey(root, "chapter");
            }

            if (array == null)
            {
                array = FindFirstArrayByLikelyKey(data as Dictionary<string, object>, "chapter");
            }

            // Runs after the array is chosen so the count fields reach DataContractJsonSerializer
            // as JSON strings.
            StringifyNumericFields(array, _chapterCountKeys);
            return DeserializeList<ChapterDto>(array);
        }

        /// <summary>
        /// Depth-first search in dictionary enumeration order for the first array whose key
        /// contains the fragment, ignoring case. For each entry the key match is checked before
        /// descending into a nested object, and arrays under non-matching keys are never returned.
        /// </summary>
        private static object[] FindFirstArrayByLikelyKey(Dictionary<string, object> dictionary, string keyFragment)
        {
            if (dictionary == null || string.IsNullOrWhiteSpace(keyFragment))
            {
                return null;
            }

            foreach (var pair in dictionary)
            {
                if (pair.Value is object[] && pair.Key.IndexOf(keyFragment, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return pair.Value as object[];
                }

                var nested = pair.Value as Dictionary<string, object>;
                if (nested != null)
                {
                    var nestedResult = FindFirstArrayByLikelyKey(nested, keyFragment);
                    if (nestedResult != null)
                    {
                        return nestedResult;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Shared by both legacy lookups; it returns no totals and does not check for 401.
        /// </summary>
        private static async Task<IList<ChapterDto>> ReadChaptersFromResponseAsync(HttpResponseMessage response)
        {
            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var root = ParseRoot(json);
            if (!IsSuccessfulResponse(root))
            {
                return new List<ChapterDto>();
            }

            object data;
            if (!root.TryGetValue("data", out data) || data == null)
            {
                return NormalizeChapters(DeserializeChapterList(root, null));
            }

            return NormalizeChapters(DeserializeChapterList(root, data));
        }

        /// <summary>
        /// Trims text fields, turns blank text into null and counts into canonical numbers, then
        /// keeps only chapters that still have both an id and a name.
        /// </summary>
        private static IList<ChapterDto> NormalizeChapters(IEnumerable<ChapterDto> chapters)
        {
            var list = chapters != null ? chapters.ToList() : new List<ChapterDto>();
            foreach (var chapter in list)
            {
                if (chapter == null) continue;
                chapter.ChapterId = CleanValue(chapter.ChapterId);
                chapter.ChapterName = CleanValue(chapter.ChapterName);
                chapter.SubjectName = CleanValue(chapter.SubjectName);
                chapter.TopicCount = NormalizeCountValue(chapter.TopicCount);
                chapter.ExerciseCount = NormalizeCountValue(chapter.ExerciseCount);
                chapter.TestCount = NormalizeCountValue(chapter.TestCount);
            }

            // A chapter whose id or name is blank after trimming is dropped here.
            return list.Where(c => c != null && !string.IsNullOrWhiteSpace(c.ChapterId) && !string.IsNullOrWhiteSpace(c.ChapterName)).ToList();
        }

        /// <summary>
        /// Cleans each item in place; a missing type becomes "video" and a missing position "0".
        /// </summary>
        private static IList<ContentItemDto> NormalizeContentItems(IEnumerable<ContentItemDto> items)
        {
            var list = items != null ? items.ToList() : new List<ContentItemDto>();
            foreach (var item in list)
            {
                if (item == null) continue;
                item.TopicId = CleanValue(item.TopicId);
                item.TopicName = CleanValue(item.TopicName);
                item.TopicDescription = CleanValue(item.TopicDescription);
                item.VideoUrl = CleanValue(item.VideoUrl);
                item.Type = NormalizeTypeValue(item.Type);
                item.ChapterName = CleanValue(item.ChapterName);
                item.SubjectName = CleanValue(item.SubjectName);
                item.LastPositionSeconds = NormalizeCountValue(item.LastPositionSeconds);
                item.IsCompleted = NormalizeBooleanValue(item.IsCompleted);
            }

            // Kept when at least one of id, name or video URL survives cleaning; an item with only
            // a description is dropped.
            return list.Where(i => i != null && (!string.IsNullOrWhiteSpace(i.TopicId) || !string.IsNullOrWhiteSpace(i.TopicName) || !string.IsNullOrWhiteSpace(i.VideoUrl))).ToList();
        }

        /// <summary>
        /// Accepts an array, returned as is, or an object searched by key; anything else, including
        /// null, gives null.
        /// </summary>
        private static object[] ExtractObjectArray(object value, params string[] preferredKeys)
        {
            var array = value as object[];
            if (array != null)
            {
                return array;
            }

            var dictionary = value as Dictionary<string, object>;
            if (dictionary == null)
            {
                return array;
            }

            // Passes an empty key array when reached without preferred keys, and the dictionary
            // overload then returns null.
            return ExtractObjectArray(dictionary, preferredKeys);
        }

        /// <summary>
        /// Keys are tried in order and the first array found wins. For a nested object it takes the
        /// first array among its values, so {"data": {"items": [...]}} under key "data" returns the
        /// items array; a nested object with no array value is skipped.
        /// </summary>
        private static object[] ExtractObjectArray(Dictionary<string, object> dictionary, params string[] keys)
        {
            if (dictionary == null || keys == null)
            {
                return null;
            }

            for (int i = 0; i < keys.Length; i++)
            {
                object candidate;
                if (!dictionary.TryGetValue(keys[i], out candidate) || candidate == null)
                {
                    continue;
                }

                var objectArray = candidate as object[];
                if (objectArray != null)
                {
                    return objectArray;
                }

                var nestedDictionary = candidate as Dictionary<string, object>;
                if (nestedDictionary != null)
                {
                    // The nested call passes no keys, so a nested object with no array value
                    // yields null and the loop moves to the next key.
                    var nested = ExtractObjectArray(nestedDictionary.Values.FirstOrDefault(x => x is object[]) ?? nestedDictionary);
                    if (nested != null)
                    {
                        return nested;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Null inputs become empty, so a null segment yields the endpoint plus a trailing slash;
        /// the segment is percent-escaped and exactly one slash joins the parts.
        /// </summary>
        private static string AppendPathSegment(string endpoint, string segment)
        {
            endpoint = endpoint ?? string.Empty;
            segment = segment ?? string.Empty;
            return endpoint.TrimEnd('/') + "/" + Uri.EscapeDataString(segment);
        }

        /// <summary>
        /// Defaults to success unless a "success" field clearly says otherwise, so replies without
        /// the field, empty replies and bare arrays all count as successful.
        /// </summary>
        private static bool IsSuccessfulResponse(Dictionary<string, object> root)
        {
            if (root == null || root.Count == 0 || root.ContainsKey("$root"))
            {
                return true;
            }

            object successValue;
            if (!root.TryGetValue("success", out successValue) || successValue == null)
            {
                return true;
            }

            // JavaScriptSerializer maps JSON true and false to bool, which this cast picks up
            // directly.
            var boolean = successValue as bool?;
            if (boolean.HasValue)
            {
                return boolean.Value;
            }

            // Text values are interpreted in turn: "False" by bool parse, "0" as false and "1" as
            // true by int parse, then "no" as false; anything else, such as "yes", counts as
            // success.
            var text = CleanValue(successValue.ToString());
            if (string.IsNullOrWhiteSpace(text))
            {
                return true;
            }

            bool parsedBool;
            if (bool.TryParse(text, out parsedBool))
            {
                return parsedBool;
            }

            int parsedInt;
            if (int.TryParse(text, out parsedInt))
            {
                return parsedInt != 0;
            }

            return !"false".Equals(text, StringComparison.OrdinalIgnoreCase)
                && !"no".Equals(text, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the trimmed text, or null for null, empty or whitespace-only input.
        /// </summary>
        private static string CleanValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            value = value.Trim();
            return value.Length == 0 ? null : value;
        }

        /// <summary>
        /// Blank becomes "0". Numbers are reformatted with the current culture: "12.0" becomes
        /// "12", "2.50" becomes "2.5", "3.456" rounds to "3.46". Text that is not a number is
        /// returned trimmed.
        /// </summary>
        private static string NormalizeCountValue(string value)
        {
            value = CleanValue(value);
            if (string.IsNullOrWhiteSpace(value))
            {
                return "0";
            }

            double parsed;
            if (double.TryParse(value, out parsed))
            {
                // The format "0" drops the decimals of whole numbers, while "0.##" keeps at most
                // two.
                return parsed.ToString(parsed % 1 == 0 ? "0" : "0.##");
            }

            return value;
        }

        /// <summary>
        /// Blank becomes "false"; "True" becomes "true"; "0" becomes "false" and any other integer
        /// "true".
        /// </summary>
        private static string NormalizeBooleanValue(string value)
        {
            value = CleanValue(value);
            if (string.IsNullOrWhiteSpace(value))
            {
                return "false";
            }

            bool parsedBool;
            if (bool.TryParse(value, out parsedBool))
            {
                return parsedBool ? "true" : "false";
            }

            int parsedInt;
            if (int.TryParse(value, out parsedInt))
            {
                return parsedInt != 0 ? "true" : "false";
            }

            // Unrecognised text such as "yes" is returned trimmed but otherwise unchanged.
            return value;
        }

        /// <summary>
        /// Blank becomes "video"; any other value is trimmed and lower-cased, so " Quiz" becomes
        /// "quiz".
        /// </summary>
        private static string NormalizeTypeValue(string value)
        {
            value = CleanValue(value);
            if (string.IsNullOrWhiteSpace(value))
            {
                return "video";
            }

            return value.ToLowerInvariant();
        }
    }
}
