/*
 * Wraps the chapter-test endpoints: listing tests for a chapter, fetching one test, starting an
 * attempt, submitting an answer, completing an attempt and reading its result. Every call builds
 * its request through BuildAuthorizedRequest, which adds the session's bearer token and a UTF-8
 * JSON body built by SerializeJson. Replies are parsed loosely: ParseRoot turns the text into a
 * dictionary, and ExtractList, ExtractSingle, ParseTestStartResponse or ParseTestResult walk known
 * keys before DeserializeFromObject maps a fragment onto a DTO. Failures come back as an empty
 * list, null or false instead of exceptions. Every method except SubmitAnswerAsync and
 * CompleteTestAsync also raises ApiEvents on a 401.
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
    public sealed class ChapterTestApiClient : IChapterTestApiClient
    {
        private readonly HttpClient _httpClient;
        private readonly IUserSessionStore _userSessionStore;
        /// <summary>
        /// One URL per operation, passed unchanged to HttpRequestMessage. Each must be absolute
        /// unless the HttpClient has a BaseAddress.
        /// </summary>
        private readonly string _testsByChapterEndpoint;
        private readonly string _testDetailsEndpoint;
        private readonly string _startTestEndpoint;
        private readonly string _submitAnswerEndpoint;
        private readonly string _completeTestEndpoint;
        private readonly string _testResultEndpoint;

        public ChapterTestApiClient(
            HttpClient httpClient,
            IUserSessionStore userSessionStore,
            string testsByChapterEndpoint,
            string testDetailsEndpoint,
            string startTestEndpoint,
            string submitAnswerEndpoint,
            string completeTestEndpoint,
            string testResultEndpoint)
        {
            _httpClient = httpClient;
            _userSessionStore = userSessionStore;
            _testsByChapterEndpoint = testsByChapterEndpoint;
            _testDetailsEndpoint = testDetailsEndpoint;
            _startTestEndpoint = startTestEndpoint;
            _submitAnswerEndpoint = submitAnswerEndpoint;
            _completeTestEndpoint = completeTestEndpoint;
            _testResultEndpoint = testResultEndpoint;
        }

        /// <summary>
        /// Posts {"chapter_id": n} and reads the tests from the first array reached along data,
        /// tests and test.
        /// </summary>
        public async Task<IList<ChapterTestDto>> GetTestsByChapterAsync(string chapterId)
        {
            try
            {
                // int.Parse throws for a null or non-numeric id such as "abc", and the catch below
                // turns that into an empty list. GetTestDetailsAsync instead uses TryParse and
                // returns null.
                string body = SerializeJson(new Dictionary<string, object>
                {
                    { "chapter_id", int.Parse(chapterId) }
                });
                using (HttpRequestMessage request = BuildAuthorizedRequest(HttpMethod.Post, _testsByChapterEndpoint, body))
                using (HttpResponseMessage response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        ApiEvents.RaiseUnauthorized();
                        return new List<ChapterTestDto>();
                    }
                    if (!response.IsSuccessStatusCode) return new List<ChapterTestDto>();
                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Because ExtractList skips missing keys, {"data":[...]},
                    // {"data":{"tests":[...]}} and {"tests":[...]} all produce the list.
                    return ExtractList<ChapterTestDto>(json, "data", "tests", "test");
                }
            }
            catch
            {
                return new List<ChapterTestDto>();
            }
        }

        /// <summary>
        /// Posts {"test_id": n}. An id that does not parse as an int returns null before any
        /// request is sent.
        /// </summary>
        public async Task<ChapterTestDto> GetTestDetailsAsync(string testId)
        {
            try
            {
                if (!int.TryParse(testId, out int id)) return null;
                string body = SerializeJson(new Dictionary<string, object> { { "test_id", id } });
                using (HttpRequestMessage request = BuildAuthorizedRequest(HttpMethod.Post, _testDetailsEndpoint, body))
                using (HttpResponseMessage response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        ApiEvents.RaiseUnauthorized();
                        return null;
                    }
                    if (!response.IsSuccessStatusCode) return null;
                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Both keys must exist: {"data":{"test":{...}}} yields the test, while a data
                    // object that is itself the test, with no test key, yields null.
                    return ExtractSingle<ChapterTestDto>(json, "data", "test");
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Opens an attempt with {"test_id": n}. The result carries the attempt id as text plus the
        /// question list, which CompleteTestAsync and GetTestResultAsync later need as an int.
        /// </summary>
        public async Task<TestStartResponseDto> StartTestAsync(int testId)
        {
            try
            {
                string body = SerializeJson(new Dictionary<string, object> { { "test_id", testId } });
                using (HttpRequestMessage request = BuildAuthorizedRequest(HttpMethod.Post, _startTestEndpoint, body))
                using (HttpResponseMessage response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        ApiEvents.RaiseUnauthorized();
                        return null;
                    }
                    if (!response.IsSuccessStatusCode) return null;

                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return ParseTestStartResponse(json);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sends both values as JSON strings. Returns true only for a 2xx status; the body is
        /// ignored and no unauthorized event is raised.
        /// </summary>
        public async Task<bool> SubmitAnswerAsync(string responseId, string selectedOption)
        {
            try
            {
                string body = SerializeJson(new Dictionary<string, object>
                {
                    { "response_id", responseId },
                    { "selected_option", selectedOption }
                });
                using (HttpRequestMessage request = BuildAuthorizedRequest(HttpMethod.Post, _submitAnswerEndpoint, body))
                using (HttpResponseMessage response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                {
                    return response.IsSuccessStatusCode;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses PUT with {"id": attemptId} and, like SubmitAnswerAsync, reports only whether the
        /// status was 2xx.
        /// </summary>
        public async Task<bool> CompleteTestAsync(int attemptId)
        {
            try
            {
                string body = SerializeJson(new Dictionary<string, object> { { "id", attemptId } });
                using (HttpRequestMessage request = BuildAuthorizedRequest(HttpMethod.Put, _completeTestEndpoint, body))
                using (HttpResponseMessage response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                {
                    return response.IsSuccessStatusCode;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The attempt id goes out as "id" and the test id as "chapter_test_id".
        /// </summary>
        public async Task<TestResultDto> GetTestResultAsync(int attemptId, int testId)
        {
            try
            {
                string body = SerializeJson(new Dictionary<string, object>
                {
                    { "id", attemptId },
                    { "chapter_test_id", testId }
                });
                using (HttpRequestMessage request = BuildAuthorizedRequest(HttpMethod.Post, _testResultEndpoint, body))
                using (HttpResponseMessage response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        ApiEvents.RaiseUnauthorized();
                        return null;
                    }
                    if (!response.IsSuccessStatusCode) return null;
                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return ParseTestResult(json);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A missing, null or non-object data returns null; so does a non-object root, since
        /// ParseRoot gives an empty dictionary. Otherwise attempt_id and questions are read by
        /// hand.
        /// </summary>
        private TestStartResponseDto ParseTestStartResponse(string json)
        {
            Dictionary<string, object> root = ParseRoot(json);
            if (!root.TryGetValue("data", out object dataObj) || dataObj == null) return null;

            Dictionary<string, object> data = dataObj as Dictionary<string, object>;
            if (data == null) return null;

            TestStartResponseDto dto = new TestStartResponseDto();
            // ToString turns a JSON number 42 into "42". An absent or null attempt_id leaves
            // AttemptId untouched.
            if (data.TryGetValue("attempt_id", out object attemptObj) && attemptObj != null)
                dto.AttemptId = attemptObj.ToString();

            if (data.TryGetValue("questions", out object questionsObj) && questionsObj is object[] arr)
            {
                List<TestQuestionDto> list = new List<TestQuestionDto>();
                foreach (object item in arr)
                {
                    // Each question is converted separately. If an item cannot be read as
                    // TestQuestionDto, the exception escapes to the public method's catch and the
                    // whole call returns null.
                    TestQuestionDto q = DeserializeFromObject<TestQuestionDto>(item);
                    if (q != null) list.Add(q);
                }
                dto.Questions = list;
            }

            // Guarantees a non-null Questions list even when the reply had no questions array.
            dto.Questions = dto.Questions ?? new List<TestQuestionDto>();
            return dto;
        }

        /// <summary>
        /// Reads the result from data. The fields are copied by hand when data is an object;
        /// otherwise data is converted directly.
        /// </summary>
        private TestResultDto ParseTestResult(string json)
        {
            Dictionary<string, object> root = ParseRoot(json);
            if (!root.TryGetValue("data", out object dataObj) || dataObj == null) return null;

            Dictionary<string, object> data = dataObj as Dictionary<string, object>;
            // A data value that is not an object, such as an array or a scalar, is handed whole to
            // DeserializeFromObject.
            if (data == null)
                return DeserializeFromObject<TestResultDto>(dataObj);

            TestResultDto dto = new TestResultDto();

            // Counts and time are stored as text. For example,
            // {"total_correct":8,"total_questions":10} gives "8" and "10", and a missing or null
            // key leaves its property untouched.
            if (data.TryGetValue("attempt_id", out object attemptObj) && attemptObj != null)
                dto.AttemptId = attemptObj.ToString();
            if (data.TryGetValue("total_correct", out object correctObj) && correctObj != null)
                dto.TotalCorrect = correctObj.ToString();
            if (data.TryGetValue("total_questions", out object totalQObj) && totalQObj != null)
                dto.TotalQuestions = totalQObj.ToString();
            if (data.TryGetValue("total_time", out object timeObj) && timeObj != null)
                dto.TotalTime = timeObj.ToString();
            if (data.TryGetValue("total_attempts", out object attemptsObj) && attemptsObj != null)
                dto.TotalAttempts = attemptsObj.ToString();

            if (data.TryGetValue("questions", out object questionsObj) && questionsObj is object[] arr)
            {
                List<TestQuestionDto> list = new List<TestQuestionDto>();
                foreach (object item in arr)
                {
                    TestQuestionDto q = DeserializeFromObject<TestQuestionDto>(item);
                    if (q != null) list.Add(q);
                }
                dto.Questions = list;
            }

            // As in ParseTestStartResponse, callers always get a non-null Questions list.
            dto.Questions = dto.Questions ?? new List<TestQuestionDto>();
            return dto;
        }

        /// <summary>
        /// Walks the keys in order from the root and converts the first array it reaches, item by
        /// item. The result is empty when the walk hits a non-object or finds no array. A top-level
        /// JSON array is never accepted, because ParseRoot replaces it with an empty dictionary.
        /// </summary>
        private static IList<T> ExtractList<T>(string json, params string[] keys) where T : class
        {
            Dictionary<string, object> root = ParseRoot(json);
            object value = root;

            foreach (string key in keys)
            {
                if (!(value is Dictionary<string, object> dict)) break;
                // A missing key is skipped rather than ending the walk, so later keys are still
                // tried against the same object.
                if (!dict.TryGetValue(key, out object next)) continue;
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

            return new List<T>();
        }

        /// <summary>
        /// Unlike ExtractList, every key must exist, and a missing key or non-object parent returns
        /// null. Object values are descended into; the first non-object value ends the walk and is
        /// converted directly. If every key leads to an object, the last one is converted.
        /// </summary>
        private static T ExtractSingle<T>(string json, params string[] keys) where T : class
        {
            Dictionary<string, object> root = ParseRoot(json);
            object value = root;

            foreach (string key in keys)
            {
                if (!(value is Dictionary<string, object> dict)) return null;
                if (!dict.TryGetValue(key, out object next)) return null;
                if (next is Dictionary<string, object>) { value = next; continue; }
                return DeserializeFromObject<T>(next);
            }
            return DeserializeFromObject<T>(value);
        }

        /// <summary>
        /// Valid JSON that is not an object, such as an array, becomes an empty dictionary so key
        /// lookups simply miss. JSON that JavaScriptSerializer rejects throws here and is caught by
        /// the public method.
        /// </summary>
        private static Dictionary<string, object> ParseRoot(string json)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.DeserializeObject(json) as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// Round-trips through JSON text so the dictionary produced by JavaScriptSerializer can be
        /// read by DataContractJsonSerializer into T.
        /// </summary>
        private static T DeserializeFromObject<T>(object value) where T : class
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
            JavaScriptSerializer js = new JavaScriptSerializer();
            string json = js.Serialize(value);
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return serializer.ReadObject(stream) as T;
        }

        /// <summary>
        /// Bodies are built as dictionaries, so int values go out as JSON numbers and string values
        /// as JSON strings.
        /// </summary>
        private static string SerializeJson(object value)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(value);
        }

        /// <summary>
        /// The session is reloaded on every call, and the bearer header is skipped when there is no
        /// session or the token is blank. Content is set only when a body is passed, labelled
        /// application/json in UTF-8.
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
