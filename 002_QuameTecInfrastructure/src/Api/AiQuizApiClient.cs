/*
 * Calls a remote quiz service over HTTP to list subjects, chapters and topics, start a quiz
 * attempt and submit its answers. It adds the session's bearer token to a request whenever one is
 * stored. Listing responses are parsed loosely with JavaScriptSerializer into dictionaries and
 * arrays. The item array is found through a chain of key guesses and a recursive key search, and
 * each item is mapped by trying several field spellings before falling back to
 * DataContractJsonSerializer. Subject lookups, quiz start and submit turn failures into empty
 * lists or failed results, while chapter and topic lookups throw, and a 401 on any of these paths
 * raises ApiEvents.RaiseUnauthorized first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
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
    public sealed class AiQuizApiClient : IAiQuizApiClient
    {
        /// <summary>
        /// Shared client used for every call; this class never disposes it, so its lifetime belongs
        /// to whoever supplied it.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly IUserSessionStore _userSessionStore;
        /// <summary>
        /// The five endpoint strings are passed unchanged as request URIs, so they must be absolute
        /// unless the HttpClient has a BaseAddress.
        /// </summary>
        private readonly string _subjectsEndpoint;
        private readonly string _chaptersEndpoint;
        private readonly string _topicsEndpoint;
        private readonly string _startEndpoint;
        private readonly string _submitEndpoint;

        public AiQuizApiClient(
            HttpClient httpClient,
            IUserSessionStore userSessionStore,
            string subjectsEndpoint,
            string chaptersEndpoint,
            string topicsEndpoint,
            string startEndpoint,
            string submitEndpoint)
        {
            _httpClient = httpClient;
            _userSessionStore = userSessionStore;
            _subjectsEndpoint = subjectsEndpoint;
            _chaptersEndpoint = chaptersEndpoint;
            _topicsEndpoint = topicsEndpoint;
            _startEndpoint = startEndpoint;
            _submitEndpoint = submitEndpoint;
        }

        public async Task<List<SubjectDto>> GetAiSubjectsAsync()
        {
            // Any exception is swallowed here, including network failures and errors thrown while
            // mapping an item, so callers get an empty list and cannot tell a failure from an
            // empty catalogue.
            try
            {
                return await FetchAiSubjectsAsync(_subjectsEndpoint).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[AiQuiz] GetSubjects error: " + ex.Message);
                return new List<SubjectDto>();
            }
        }

        /// <summary>
        /// Posts {"subject_id": subjectId}. Exceptions from FetchListAsync reach the caller, unlike
        /// in GetAiSubjectsAsync: the InvalidOperationException for 400, 401 and other non-2xx
        /// codes, and network or parse errors.
        /// </summary>
        public async Task<List<ChapterDto>> GetAiChaptersAsync(int subjectId)
        {
            return await FetchListAsync(_chaptersEndpoint,
                new Dictionary<string, object> { { "subject_id", subjectId } },
                "chapter").ConfigureAwait(false);
        }

        /// <summary>
        /// Topics reuse ChapterDto. The fragment "topic" steers the array search, and
        /// ExtractChapterFromDict tries topic_* keys before chapter_* keys, so topic rows land in
        /// ChapterId and ChapterName.
        /// </summary>
        public async Task<List<ChapterDto>> GetAiTopicsAsync(int chapterId)
        {
            return await FetchListAsync(_topicsEndpoint,
                new Dictionary<string, object> { { "chapter_id", chapterId } },
                "topic").ConfigureAwait(false);
        }

        public async Task<AiQuizResultDto> StartQuizAsync(AiQuizStartRequestDto request)
        {
            try
            {
                var serializer = NewSerializer();
                // A null ChapterName is sent as an empty string so the key is always present; keys
                // go out exactly as spelled here, numQuestions in camelCase beside snake_case
                // siblings.
                var body = new Dictionary<string, object>
                {
                    { "subject_id",   request.SubjectId },
                    { "chapter_id",   request.ChapterId },
                    { "chapter_name", request.ChapterName ?? string.Empty },
                    { "numQuestions", request.NumQuestions }
                };
                var jsonBody = serializer.Serialize(body);

                Debug.WriteLine("[AiQuiz] POST " + _startEndpoint);
                Debug.WriteLine("[AiQuiz] StartTest body: " + jsonBody);

                using (var httpRequest = BuildAuthorizedRequest(HttpMethod.Post, _startEndpoint))
                {
                    httpRequest.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                    using (var response = await _httpClient.SendAsync(httpRequest).ConfigureAwait(false))
                    {
                        // The body is read before any status check so every error branch can log
                        // and report it.
                        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        Debug.WriteLine("[AiQuiz] StartTest HTTP " + (int)response.StatusCode + " body: " + json);

                        // A 400 puts the raw server body into Message, e.g. "Bad request (400):
                        // {...}", so the server's error text reaches the caller.
                        if (response.StatusCode == HttpStatusCode.BadRequest)
                        {
                            Debug.WriteLine("[AiQuiz] 400 REQUEST body was: " + jsonBody);
                            Debug.WriteLine("[AiQuiz] 400 RESPONSE body: " + json);
                            return new AiQuizResultDto
                            {
                                Success = false,
                                Message = "Bad request (400): " + json
                            };
                        }
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            ApiEvents.RaiseUnauthorized();
                            return new AiQuizResultDto { Success = false, Message = "Session expired." };
                        }
                        // Other non-2xx codes report only the numeric status, e.g. "Server
                        // returned 500".
                        if (!response.IsSuccessStatusCode)
                            return new AiQuizResultDto { Success = false, Message = "Server returned " + (int)response.StatusCode };

                        // DeserializeStartResponse has its own catch, so a malformed 2xx body
                        // becomes a failed result rather than reaching the outer catch.
                        return DeserializeStartResponse(json);
                    }
                }
            }
            catch (Exception ex)
            {
                // Network, timeout and serialization exceptions end here, and ex.Message becomes
                // the result's Message with Success false.
                Debug.WriteLine("[AiQuiz] StartQuiz exception: " + ex);
                return new AiQuizResultDto { Success = false, Message = ex.Message };
            }
        }

        public async Task<AiQuizSubmitResultDto> SubmitQuizAsync(AiQuizSubmitRequestDto request)
        {
            try
            {
                var serializer = NewSerializer();
                var answerList = new List<Dictionary<string, object>>();
                // A null Answers collection still sends an empty "answers" array rather than
                // omitting the key.
                if (request.Answers != null)
                {
                    foreach (var a in request.Answers)
                    {
                        answerList.Add(new Dictionary<string, object>
                        {
                            { "question_id",    a.QuestionId },
                            { "selected_answer", a.SelectedAnswer }
                        });
                    }
                }
                var body = new Dictionary<string, object>
                {
                    { "attempt_id", request.AttemptId },
                    { "answers",    answerList }
                };
                var jsonBody = serializer.Serialize(body);

                Debug.WriteLine("[AiQuiz] POST " + _submitEndpoint + " body: " + jsonBody);

                using (var httpRequest = BuildAuthorizedRequest(HttpMethod.Post, _submitEndpoint))
                {
                    httpRequest.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                    using (var response = await _httpClient.SendAsync(httpRequest).ConfigureAwait(false))
                    {
                        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        Debug.WriteLine("[AiQuiz] Submit HTTP " + (int)response.StatusCode + " body: " + json);

                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            ApiEvents.RaiseUnauthorized();
                            // Failure results from this method set only Message; Success is left
                            // at its default.
                            return new AiQuizSubmitResultDto { Message = "Session expired." };
                        }
                        if (!response.IsSuccessStatusCode)
                            return new AiQuizSubmitResultDto { Message = "Server returned " + (int)response.StatusCode };

                        // The success body is mapped by DataContractJsonSerializer straight onto
                        // AiQuizSubmitResultDto, so field names follow that DTO's data-contract
                        // mapping. If ReadObject yields null, a Success=true "Submitted." result
                        // is substituted, while a body that fails to parse throws into the catch
                        // below.
                        var dcSerializer = new DataContractJsonSerializer(typeof(AiQuizSubmitResultDto));
                        using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                        {
                            return dcSerializer.ReadObject(stream) as AiQuizSubmitResultDto ?? new AiQuizSubmitResultDto { Success = true, Message = "Submitted." };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[AiQuiz] SubmitQuiz exception: " + ex);
                return new AiQuizSubmitResultDto { Message = ex.Message };
            }
        }

        private async Task<List<SubjectDto>> FetchAiSubjectsAsync(string endpoint)
        {
            var serializer = NewSerializer();
            using (var httpRequest = BuildAuthorizedRequest(HttpMethod.Get, endpoint))
            using (var response = await _httpClient.SendAsync(httpRequest).ConfigureAwait(false))
            {
                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Debug.WriteLine("[AiQuiz] Subjects JSON: " + json);
                // Unlike the POST lookups, a 401 or other non-2xx here returns an empty list
                // instead of throwing.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    ApiEvents.RaiseUnauthorized();
                    return new List<SubjectDto>();
                }
                if (!response.IsSuccessStatusCode) return new List<SubjectDto>();

                // A bare array body is wrapped under the synthetic key "$root", as in
                // FetchListAsync, so the lookup chain below can find it.
                var parsed = serializer.DeserializeObject(json);
                var root = parsed as Dictionary<string, object> ?? new Dictionary<string, object>();
                if (parsed is object[]) root.Add("$root", parsed);
                // data may be a dictionary, an array or absent; ExtractAnyArray returns it
                // directly when it is already an array.
                root.TryGetValue("data", out var data);
                // The first non-null array wins: keys under data first, then keys on the root
                // including "$root", then a recursive case-insensitive search for a key containing
                // "subject", in root and then in data. For {"data":{"subjects":[...]}} the first
                // call succeeds; for {"result":{"all_subjects":[...]}} only the third does.
                var arr = ExtractAnyArray(data, "subjects", "Subjects", "subject", "items", "list", "data")
                          ?? ExtractAnyArray(root, "$root", "subjects", "Subjects", "subject", "data", "items", "list")
                          ?? FindArrayByKeyFragment(root, "subject")
                          ?? FindArrayByKeyFragment(data as Dictionary<string, object>, "subject");
                if (arr == null)
                {
                    Debug.WriteLine("[AiQuiz] Subjects: could not find array. Raw: " + json);
                    return new List<SubjectDto>();
                }

                var result = new List<SubjectDto>();
                // Non-dictionary items, and dictionaries with neither id nor name, fall back to
                // DataContractJsonSerializer, which can throw and empty the whole result through
                // GetAiSubjectsAsync's catch.
                foreach (var item in arr)
                {
                    var rawDict = item as Dictionary<string, object>;
                    var s = ExtractSubjectFromDict(rawDict) ?? DeserializeFromObject<SubjectDto>(item);
                    // ExtractSubjectFromDict returns a DTO even when only one of id or name is
                    // present; this check drops such entries, so both must be non-blank.
                    if (s != null && !string.IsNullOrWhiteSpace(s.SubjectId) && !string.IsNullOrWhiteSpace(s.SubjectName))
                        result.Add(s);
                }
                return result;
            }
        }

        /// <summary>
        /// Serves chapters and topics. It posts bodyFields as JSON and throws
        /// InvalidOperationException on 400 (with the response body), on 401 (after raising the
        /// unauthorized event) and on any other non-2xx. Otherwise it builds a ChapterDto list with
        /// the same search as FetchAiSubjectsAsync, taking its key guesses from arrayKeyFragment.
        /// </summary>
        private async Task<List<ChapterDto>> FetchListAsync(
            string endpoint,
            Dictionary<string, object> bodyFields,
            string arrayKeyFragment)
        {
            var serializer = NewSerializer();
            var jsonBody = serializer.Serialize(bodyFields);
            Debug.WriteLine("[AiQuiz] POST " + endpoint + " body: " + jsonBody);

            using (var httpRequest = BuildAuthorizedRequest(HttpMethod.Post, endpoint))
            {
                httpRequest.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                using (var response = await _httpClient.SendAsync(httpRequest).ConfigureAwait(false))
                {
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Debug.WriteLine("[AiQuiz] " + endpoint + " HTTP " + (int)response.StatusCode + " body: " + json);

                    if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        Debug.WriteLine("[AiQuiz] 400 REQUEST: " + jsonBody);
                        Debug.WriteLine("[AiQuiz] 400 RESPONSE: " + json);
                        throw new InvalidOperationException("Server 400 for POST " + endpoint + ": " + json);
                    }
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        ApiEvents.RaiseUnauthorized();
                        throw new InvalidOperationException("Session expired.");
                    }
                    if (!response.IsSuccessStatusCode)
                        throw new InvalidOperationException("Server " + (int)response.StatusCode + " for POST " + endpoint);

                    var parsed = serializer.DeserializeObject(json);
                    Dictionary<string, object> root;
                    // A JSON object is used as is and a top-level array is wrapped under "$root".
                    // A scalar or null body leaves an empty root, so the search finds nothing and
                    // the method returns an empty list.
                    if (parsed is Dictionary<string, object> d)
                    {
                        root = d;
                    }
                    else if (parsed is object[])
                    {
                        root = new Dictionary<string, object>();
                        root.Add("$root", parsed);
                    }
                    else
                    {
                        root = new Dictionary<string, object>();
                    }

                    root.TryGetValue("data", out var data);
                    // With arrayKeyFragment "chapter" the candidate keys are "chapters",
                    // "chapter", "items", "list" and "data"; the plural is just the fragment plus
                    // "s".
                    var arr = ExtractAnyArray(data, arrayKeyFragment + "s", arrayKeyFragment, "items", "list", "data")
                              ?? ExtractAnyArray(root, "$root", arrayKeyFragment + "s", arrayKeyFragment, "data", "items", "list")
                              ?? FindArrayByKeyFragment(root, arrayKeyFragment)
                              ?? FindArrayByKeyFragment(data as Dictionary<string, object>, arrayKeyFragment);
                    if (arr == null) return new List<ChapterDto>();

                    var result = new List<ChapterDto>();
                    foreach (var item in arr)
                    {
                        var ch = ExtractChapterFromDict(item as Dictionary<string, object>)
                                 ?? DeserializeFromObject<ChapterDto>(item);
                        // Same rule as for subjects: both id and name must be non-blank, and a
                        // mapping exception on any item propagates to the caller.
                        if (ch != null && !string.IsNullOrWhiteSpace(ch.ChapterId) && !string.IsNullOrWhiteSpace(ch.ChapterName))
                            result.Add(ch);
                    }
                    return result;
                }
            }
        }

        // --- deserialization helpers ---
        private AiQuizResultDto DeserializeStartResponse(string json)
        {
            // Only a JSON true counts as success (the string "true" gives false). attempt_id is
            // parsed from its string form, so 42 and "42" both give 42, while a missing or
            // non-numeric value leaves 0.
            try
            {
                var serializer = NewSerializer();
                var root = serializer.DeserializeObject(json) as Dictionary<string, object>
                           ?? new Dictionary<string, object>();

                root.TryGetValue("success", out var sVal);
                root.TryGetValue("message", out var mVal);
                root.TryGetValue("attempt_id", out var aVal);
                root.TryGetValue("data", out var dVal);

                var success = sVal is bool b && b;
                var message = mVal?.ToString() ?? string.Empty;
                int attemptId = 0;
                if (aVal != null) int.TryParse(aVal.ToString(), out attemptId);

                var questions = new List<AiQuizQuestionDto>();
                // Questions come only from a top-level "data" array and non-dictionary items are
                // skipped; any other shape of data gives an empty list while Success is still read
                // from the body.
                if (dVal is object[] arr)
                {
                    foreach (var item in arr)
                    {
                        var q = ExtractQuestionFromDict(item as Dictionary<string, object>);
                        if (q != null) questions.Add(q);
                    }
                }

                return new AiQuizResultDto
                {
                    Success = success,
                    Message = message,
                    AttemptId = attemptId,
                    Data = questions
                };
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[AiQuiz] DeserializeStartResponse error: " + ex.Message);
                return new AiQuizResultDto { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// Copies fixed snake_case fields; GetStringValue turns missing or blank values into null.
        /// </summary>
        private static AiQuizQuestionDto ExtractQuestionFromDict(Dictionary<string, object> d)
        {
            if (d == null) return null;
            var q = new AiQuizQuestionDto
            {
                QuestionId = GetStringValue(d, "id"),
                QuestionType = GetStringValue(d, "type"),
                QuestionText = GetStringValue(d, "question_text"),
                CorrectAnswer = GetStringValue(d, "correct_answer"),
                Explanation = GetStringValue(d, "explanation")
            };

            // A per-question attempt_id is applied only when present, and a non-numeric value sets
            // AttemptId to 0.
            if (d.TryGetValue("attempt_id", out var aIdVal) && aIdVal != null)
            {
                int aid;
                int.TryParse(aIdVal.ToString(), out aid);
                q.AttemptId = aid;
            }

            // Options stays null when the key is missing or not an array; otherwise null elements
            // are dropped and the rest go through ToString, so 3 becomes "3".
            if (d.TryGetValue("options", out var optVal))
            {
                var optArr = optVal as object[];
                if (optArr != null)
                {
                    q.Options = new List<string>();
                    foreach (var o in optArr)
                        if (o != null) q.Options.Add(o.ToString());
                }
            }

            // ColumnA and ColumnB follow the same rule through ExtractStringArray, staying null
            // when absent or not an array.
            q.ColumnA = ExtractStringArray(d, "columnA");
            q.ColumnB = ExtractStringArray(d, "columnB");

            return q;
        }

        private static List<string> ExtractStringArray(Dictionary<string, object> d, string key)
        {
            if (!d.TryGetValue(key, out var val)) return null;
            var arr = val as object[];
            if (arr == null) return null;
            var list = new List<string>();
            foreach (var o in arr)
                if (o != null) list.Add(o.ToString());
            return list;
        }

        /// <summary>
        /// Tries several id, name and icon spellings in order. It returns null only when both id
        /// and name are blank, so a half-filled DTO still comes back for the caller to filter.
        /// </summary>
        private static SubjectDto ExtractSubjectFromDict(Dictionary<string, object> d)
        {
            if (d == null) return null;
            var subjectId = GetStringValue(d, "subject_id", "subjectId", "id", "_id");
            var subjectName = GetStringValue(d, "subject_name", "subjectName", "name", "title");
            var icon = GetStringValue(d, "subject_icon", "image_url", "imageUrl", "icon_url", "iconUrl", "icon", "image");
            if (string.IsNullOrWhiteSpace(subjectId) && string.IsNullOrWhiteSpace(subjectName)) return null;
            return new SubjectDto { SubjectId = subjectId, SubjectName = subjectName, IconUrl = icon };
        }

        private static ChapterDto ExtractChapterFromDict(Dictionary<string, object> d)
        {
            if (d == null) return null;
            // topic_* keys come first, so a row carrying both topic_id and chapter_id maps the
            // topic id.
            var chapterId = GetStringValue(d, "topic_id", "topicId", "chapter_id", "chapterId", "id", "_id");
            var chapterName = GetStringValue(d, "topic_name", "topicName", "chapter_name", "chapterName", "name", "title");
            if (string.IsNullOrWhiteSpace(chapterId) && string.IsNullOrWhiteSpace(chapterName)) return null;
            // Count fields are kept as strings, so topic_count 12 becomes "12", and missing ones
            // stay null.
            return new ChapterDto
            {
                ChapterId = chapterId,
                ChapterName = chapterName,
                SubjectName = GetStringValue(d, "subject_name", "subjectName"),
                TopicCount = GetStringValue(d, "topic_count", "topicCount"),
                ExerciseCount = GetStringValue(d, "exercise_count", "exerciseCount"),
                TestCount = GetStringValue(d, "test_count", "testCount")
            };
        }

        /// <summary>
        /// Returns the first key whose value is non-null and non-blank after ToString. For
        /// {"subject_id": "", "id": 7} with keys subject_id, subjectId, id it skips the empty
        /// string and returns "7"; with no match it returns null.
        /// </summary>
        private static string GetStringValue(Dictionary<string, object> d, params string[] keys)
        {
            foreach (var key in keys)
            {
                if (d.TryGetValue(key, out var raw) && raw != null)
                {
                    var s = raw.ToString();
                    if (!string.IsNullOrWhiteSpace(s)) return s;
                }
            }
            return null;
        }

        /// <summary>
        /// An array source is returned as is and the keys are ignored; otherwise the first key
        /// holding an array wins, and keys holding anything else are passed over.
        /// </summary>
        private static object[] ExtractAnyArray(object source, params string[] keys)
        {
            if (source == null) return null;
            if (source is object[] direct) return direct;
            if (!(source is Dictionary<string, object> dict)) return null;
            foreach (var key in keys)
            {
                if (dict.TryGetValue(key, out var v) && v is object[] arr) return arr;
            }
            return null;
        }

        /// <summary>
        /// Visits entries in enumeration order and searches a nested dictionary as soon as it is
        /// met, so a match inside an earlier entry beats a later sibling. Key matching is
        /// case-insensitive containment, e.g. "chapter" matches "ChapterList", and arrays are not
        /// searched inside.
        /// </summary>
        private static object[] FindArrayByKeyFragment(Dictionary<string, object> dict, string fragment)
        {
            if (dict == null || string.IsNullOrWhiteSpace(fragment)) return null;
            foreach (var kv in dict)
            {
                if (kv.Value is object[] arr && kv.Key.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0)
                    return arr;
                if (kv.Value is Dictionary<string, object> child)
                {
                    var found = FindArrayByKeyFragment(child, fragment);
                    if (found != null) return found;
                }
            }
            return null;
        }

        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so large bodies do not exceed
        /// JavaScriptSerializer's default length limit in Serialize or DeserializeObject.
        /// </summary>
        private static JavaScriptSerializer NewSerializer()
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        /// <summary>
        /// The session is loaded afresh for each request, so a new token applies on the next call;
        /// with no stored non-blank AccessToken no Authorization header is sent.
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
        /// Turns a loose JavaScriptSerializer object graph back into JSON text and reads it with
        /// DataContractJsonSerializer so T's data-contract mapping applies; it throws when the JSON
        /// does not fit T.
        /// </summary>
        private static T DeserializeFromObject<T>(object value) where T : class
        {
            var dcs = new DataContractJsonSerializer(typeof(T));
            var json = NewSerializer().Serialize(value);
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return dcs.ReadObject(stream) as T;
        }
    }
}
