/*
 * Wraps a JSON REST backend for a student dashboard. Each public method builds a request against a
 * configured relative endpoint, attaches the stored session's bearer token, and unwraps a {
 * success, message, data } envelope into DTOs. Most reads go through shared helpers that parse the
 * body with JavaScriptSerializer into dictionaries, then round-trip the data node through
 * DataContractJsonSerializer to fill the target type. On most calls a 401 raises
 * ApiEvents.RaiseUnauthorized and yields null, false or an empty list, while the subscription
 * fetch throws InvalidOperationException with a readable reason instead. The subscription and
 * profile-switch paths add their own parsing: field-name fallbacks, active-entry selection,
 * multi-format date parsing, and merging server data into a copy of the stored session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;

namespace QuameTec.Infrastructure.Api
{
    public sealed class DashboardApiClient : IDashboardApiClient
    {
        /// <summary>
        /// Shared client used for every call. The endpoints are relative paths, so its BaseAddress
        /// must be set for requests to resolve.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Read on every request through BuildAuthorizedRequest and again by SwitchProfileAsync, so
        /// a token saved after construction is picked up without rebuilding the client.
        /// </summary>
        private readonly IUserSessionStore _userSessionStore;
        /// <summary>
        /// Endpoint paths are passed as given to HttpRequestMessage. The constructor fills most of
        /// them with built-in relative defaults when null.
        /// </summary>
        private readonly string _profileEndpoint;
        private readonly string _profileListEndpoint;
        private readonly string _statsEndpoint;
        private readonly string _completedCountEndpoint;
        private readonly string _subjectGradesEndpoint;
        private readonly string _monthlyGradesEndpoint;
        private readonly string _subscriptionEndpoint;
        private readonly string _classChangeEndpoint;
        private readonly string _switchProfileEndpoint;
        private readonly string _faqsEndpoint;
        private readonly string _freeTrialDaysEndpoint;
        private readonly string _monthlyActivityEndpoint;
        private readonly string _counsellingEndpoint;
        private readonly string _devicesEndpoint;

        /// <summary>
        /// The profile, stats, completed-count, subject-grade and monthly-grade endpoints have no
        /// fallback and are stored as passed. Every other endpoint, including the non-optional
        /// profile list parameter, falls back to a fixed relative path when null. Only null
        /// triggers a default; an empty string is kept.
        /// </summary>
        public DashboardApiClient(
            HttpClient httpClient,
            IUserSessionStore userSessionStore,
            string profileEndpoint,
            string profileListEndpoint,
            string statsEndpoint,
            string completedCountEndpoint,
            string subjectGradesEndpoint,
            string monthlyGradesEndpoint,
            string subscriptionEndpoint = null,
            string classChangeEndpoint = null,
            string switchProfileEndpoint = null,
            string faqsEndpoint = null,
            string freeTrialDaysEndpoint = null,
            string monthlyActivityEndpoint = null,
            string counsellingEndpoint = null,
            string devicesEndpoint = null)
        {
            _httpClient = httpClient;
            _userSessionStore = userSessionStore;
            _profileEndpoint = profileEndpoint;
            _profileListEndpoint = profileListEndpoint ?? "student/list";
            _statsEndpoint = statsEndpoint;
            _completedCountEndpoint = completedCountEndpoint;
            _subjectGradesEndpoint = subjectGradesEndpoint;
            _monthlyGradesEndpoint = monthlyGradesEndpoint;
            _subscriptionEndpoint = subscriptionEndpoint ?? "payment/subscription";
            _classChangeEndpoint = classChangeEndpoint ?? "ai/class-change/request";
            _switchProfileEndpoint = switchProfileEndpoint ?? "student/create-session";
            _faqsEndpoint = faqsEndpoint ?? "general/faqs";
            _freeTrialDaysEndpoint = freeTrialDaysEndpoint ?? "student/free-trial-days";
            _monthlyActivityEndpoint = monthlyActivityEndpoint ?? "progress/monthly-activity";
            _counsellingEndpoint = counsellingEndpoint ?? "counselling/submit";
            _devicesEndpoint = devicesEndpoint ?? "devices";
        }

        /// <summary>
        /// Calls the list helper directly rather than through GetEnvelopeListAsync. Network
        /// failures or malformed JSON therefore reach the caller as exceptions instead of an empty
        /// list, while a 401 or non-success status still returns an empty list.
        /// </summary>
        public Task<IList<DeviceInfoDto>> GetDevicesAsync()
        {
            return SendGetAndExtractListAsync<DeviceInfoDto>(_httpClient, _devicesEndpoint);
        }

        public Task<StudentProfileDto> GetStudentProfileAsync()
        {
            return GetEnvelopeDataAsync<StudentProfileDto>(_profileEndpoint);
        }

        /// <summary>
        /// Fetches the profile with a caller-supplied token instead of the stored session and
        /// reports the outcome through flags rather than events. A blank token short-circuits with
        /// NoAccessToken and sends no request. A 401 sets Unauthorized without calling ApiEvents,
        /// and any other failure gives Success false.
        /// </summary>
        public async Task<StudentProfileSyncResultDto> TryGetStudentProfileAsync(string accessTokenOverride)
        {
            if (string.IsNullOrWhiteSpace(accessTokenOverride))
            {
                return new StudentProfileSyncResultDto { Success = false, NoAccessToken = true };
            }

            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, _profileEndpoint))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessTokenOverride);
                    using (var response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                    {
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            return new StudentProfileSyncResultDto { Success = false, Unauthorized = true };
                        }

                        if (!response.IsSuccessStatusCode)
                        {
                            return new StudentProfileSyncResultDto { Success = false };
                        }

                        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var root = ParseRoot(json);
                        // A missing or null data node counts as failure, not as an empty profile.
                        if (!root.TryGetValue("data", out var data) || data == null)
                        {
                            return new StudentProfileSyncResultDto { Success = false };
                        }

                        // Success mirrors whether conversion produced an object, so a null result
                        // gives Success false; a conversion that throws is caught below.
                        var profile = DeserializeFromObject<StudentProfileDto>(data);
                        return new StudentProfileSyncResultDto
                        {
                            Success = profile != null,
                            Profile = profile
                        };
                    }
                }
            }
            catch
            {
                // Network errors, invalid JSON and mapping failures all land here as a plain
                // failure with neither Unauthorized nor NoAccessToken set.
                return new StudentProfileSyncResultDto { Success = false };
            }
        }

        public Task<IList<ProfileListItemDto>> GetProfilesAsync()
        {
            return GetEnvelopeListAsync<ProfileListItemDto>(_profileListEndpoint);
        }

        public Task<StudentStatsDto> GetStudentStatsAsync()
        {
            return GetEnvelopeDataAsync<StudentStatsDto>(_statsEndpoint);
        }

        public Task<IList<LessonProgressDto>> GetCompletedCountsAsync()
        {
            return GetEnvelopeListAsync<LessonProgressDto>(_completedCountEndpoint);
        }

        public Task<IList<SubjectGradeDto>> GetSubjectGradesAsync()
        {
            return GetEnvelopeListAsync<SubjectGradeDto>(_subjectGradesEndpoint);
        }

        /// <summary>
        /// The year goes in a JSON POST body rather than the query string, and the reply's data
        /// array becomes the list.
        /// </summary>
        public Task<IList<MonthlyGradeDto>> GetMonthlyGradesAsync(int year)
        {
            return PostEnvelopeListAsync<MonthlyGradeDto>(_monthlyGradesEndpoint, new Dictionary<string, object>
            {
                { "year", year }
            });
        }

        // ── Subscription & Plan Expiry ─────────────────────────────

        public Task<SubscriptionDto> GetSubscriptionAsync(string profileId)
        {
            // Unlike the other getters, this can throw InvalidOperationException. It returns null
            // when an array reply holds no active entry. profileId only steers which array entry
            // is picked and is never sent to the server.
            return GetSubscriptionDtoAsync(_subscriptionEndpoint, profileId);
        }

        // ── General / Public ──────────────────────────────────────

        public Task<IList<FaqItemDto>> GetFaqsAsync()
        {
            // Routed through GetEnvelopeListAsync, so any failure yields an empty list rather than
            // null or an exception.
            return GetEnvelopeListAsync<FaqItemDto>(_faqsEndpoint);
        }

        public Task<FreeTrialDto> GetFreeTrialDaysAsync()
        {
            return GetEnvelopeDataAsync<FreeTrialDto>(_freeTrialDaysEndpoint);
        }

        // ── Progress ──────────────────────────────────────────────

        public Task<MonthlyActivityDto> GetMonthlyActivityAsync(int year, int month)
        {
            // Both values go in the POST body. A 401, a failure status, a missing data node or any
            // exception returns null.
            return PostEnvelopeDataAsync<MonthlyActivityDto>(_monthlyActivityEndpoint, new Dictionary<string, object>
            {
                { "year", year },
                { "month", month }
            });
        }

        // ── Counselling ───────────────────────────────────────────

        public async Task<bool> SubmitCounsellingAsync(CounsellingRequestDto request)
        {
            // Null name, mobile or message values are sent as empty strings. A null request itself
            // throws inside the try and returns false.
            try
            {
                var body = new Dictionary<string, object>
                {
                    { "name",    request.Name ?? string.Empty },
                    { "mobile",  request.Mobile ?? string.Empty },
                    { "message", request.Message ?? string.Empty }
                };

                var serializer = new JavaScriptSerializer();
                var jsonBody = serializer.Serialize(body);

                using (var req = BuildAuthorizedRequest(HttpMethod.Post, _counsellingEndpoint))
                {
                    req.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                    using (var response = await _httpClient.SendAsync(req).ConfigureAwait(false))
                    {
                        // A 401 notifies session listeners before reporting failure.
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            ApiEvents.RaiseUnauthorized();
                            return false;
                        }
                        if (!response.IsSuccessStatusCode) return false;

                        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var root = ParseRoot(json);
                        // An explicit success flag decides the result when it parses as a boolean;
                        // a JSON bool becomes True or False through Convert.ToString, which
                        // bool.TryParse accepts. A missing or unparseable flag leaves a 2xx reply
                        // counted as success.
                        if (root.TryGetValue("success", out var successVal) && successVal != null)
                        {
                            if (bool.TryParse(Convert.ToString(successVal), out var parsed)) return parsed;
                        }
                        return true;
                    }
                }
            }
            catch { return false; }
        }

        // ── Server Time ───────────────────────────────────────────

        /// <summary>
        /// Sends a lightweight authenticated GET and returns the server's UTC clock
        /// from the RFC 7231 <c>Date</c> response header, or <c>null</c> on failure.
        /// Using ResponseHeadersRead exits after headers arrive — no body download.
        /// </summary>
        public async Task<DateTime?> SampleServerTimeAsync()
        {
            // Reuses the profile endpoint as the probe target. The Date header is read whatever
            // the status code, so even a 401 or 500 reply can supply the clock, and no
            // unauthorized event is raised here.
            try
            {
                using (var req = BuildAuthorizedRequest(HttpMethod.Get, _profileEndpoint))
                using (var response = await _httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    if (response.Headers.Date.HasValue)
                        return response.Headers.Date.Value.UtcDateTime;
                }
            }
            catch { /* network unavailable */ }
            // Reached on exceptions and on replies that carry no Date header.
            return null;
        }

        // ── Envelope helpers ──────────────────────────────────────

        /// <summary>POST → { success, message, data: {...} } → returns data as T</summary>
        private async Task<T> PostEnvelopeDataAsync<T>(string endpoint, Dictionary<string, object> body)
            where T : class
        {
            // Every failure path, including serialisation or network exceptions, collapses to
            // null. Callers cannot tell a 401 from a missing data node except through the raised
            // event.
            try
            {
                var serializer = new JavaScriptSerializer();
                var jsonBody = serializer.Serialize(body);
                using (var request = BuildAuthorizedRequest(HttpMethod.Post, endpoint))
                {
                    request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                    using (var response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                    {
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            ApiEvents.RaiseUnauthorized();
                            return null;
                        }
                        if (!response.IsSuccessStatusCode) return null;

                        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var root = ParseRoot(json);
                        if (!root.TryGetValue("data", out var data) || data == null) return null;
                        return DeserializeFromObject<T>(data);
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>Throws <see cref="InvalidOperationException"/> on any
        /// failure (HTTP error, empty <c>data</c>, deserialise mismatch) so the UI can show the
        /// real reason in a popup rather than a generic warning.</summary>
        private async Task<SubscriptionDto> GetSubscriptionDtoAsync(string endpoint, string profileId)
        {
            // Declared outside the using block so the body is available for tracing and message
            // extraction on every branch.
            string rawJson;
            try
            {
                using (var request = BuildAuthorizedRequest(HttpMethod.Get, endpoint))
                using (var response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                {
                    // The body is read before any status check so that error replies can be logged
                    // and searched for a server message.
                    rawJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    // Bodies longer than 500 characters are cut to their first 500 plus an
                    // ellipsis, keeping the trace line bounded.
                    System.Diagnostics.Trace.TraceInformation(
                        "[Subscription] GET {0} → HTTP {1}  body={2}",
                        endpoint, (int)response.StatusCode,
                        rawJson != null && rawJson.Length > 500 ? rawJson.Substring(0, 500) + "…" : rawJson);

                    // A 401 both notifies listeners and throws, so the UI receives a login prompt
                    // as the exception message.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        ApiEvents.RaiseUnauthorized();
                        throw new InvalidOperationException("Session expired. Please log in again.");
                    }
                    // Builds text such as HTTP 500 Internal Server Error followed by a dash and
                    // the server message. The dash part is dropped when the body has no message or
                    // error field.
                    if (!response.IsSuccessStatusCode)
                    {
                        // Try to surface server's own message if the body is JSON
                        var serverMessage = TryReadRootMessage(rawJson);
                        throw new InvalidOperationException(
                            string.Format("HTTP {0} {1}{2}",
                                (int)response.StatusCode, response.ReasonPhrase,
                                string.IsNullOrWhiteSpace(serverMessage) ? string.Empty : " — " + serverMessage));
                    }

                    // A 2xx body that is not valid JSON makes ParseRoot throw, and the general
                    // catch below turns that into an InvalidOperationException. A JSON array or
                    // scalar root yields an empty dictionary and ends up in the no-data branch.
                    var root = ParseRoot(rawJson);
                    if (!root.TryGetValue("data", out var data) || data == null)
                    {
                        var serverMessage = TryReadRootMessage(rawJson);
                        throw new InvalidOperationException(
                            string.IsNullOrWhiteSpace(serverMessage)
                                ? "Response JSON has no 'data' field."
                                : "Server: " + serverMessage);
                    }

                    // Server may return data as an array (one entry per subscription the
                    // student has ever had). Pick the active one and fall back gracefully.
                    Dictionary<string, object> dict;
                    // An array reply is narrowed to one entry. A null here is a normal
                    // no-active-plan result rather than an error, so the method returns null
                    // instead of throwing.
                    if (data is object[] asArray)
                    {
                        dict = SelectActiveSubscription(asArray, profileId);
                        if (dict == null)
                        {
                            System.Diagnostics.Trace.TraceInformation(
                                "[Subscription] No active entry found in {0}-element array (profileId={1}).",
                                asArray.Length, profileId ?? "(none)");
                            return null; // no active plan
                        }
                    }
                    else if (data is Dictionary<string, object> asDict)
                    {
                        dict = asDict;
                    }
                    else
                    {
                        // Scalars such as a string or number under data are rejected, with their
                        // runtime type name in the message.
                        throw new InvalidOperationException(
                            string.Format("'data' has unexpected type {0}; expected object or array.",
                                data.GetType().Name));
                    }

                    // Read dates from *multiple* source fields — different server
                    // versions / different plan layouts return them under any of:
                    //   start_date | valid_from  | purchase_date | created_at
                    //   end_date   | expiry_date | valid_till    | expires_at | expiry
                    var startRaw = ReadStringField(dict, "start_date")
                                ?? ReadStringField(dict, "valid_from")
                                ?? ReadStringField(dict, "purchase_date")
                                ?? ReadStringField(dict, "created_at");
                    var endRaw   = ReadStringField(dict, "end_date")
                                ?? ReadStringField(dict, "expiry_date")
                                ?? ReadStringField(dict, "valid_till")
                                ?? ReadStringField(dict, "expires_at")
                                ?? ReadStringField(dict, "expiry");
                    // Each chain takes the first key that is present with a non-null value,
                    // converted to text. An empty string under an earlier key therefore still wins
                    // over a later key.
                    var planName = ReadStringField(dict, "plan_name")
                                ?? ReadStringField(dict, "subscription_name")
                                ?? ReadStringField(dict, "plan")
                                ?? ReadStringField(dict, "package_name")
                                ?? ReadStringField(dict, "product_name");
                    // subscription_status is tried before status here, whereas
                    // SelectActiveSubscription checks status first. The DTO also keeps both raw
                    // values separately.
                    var statusVal = ReadStringField(dict, "subscription_status")
                                 ?? ReadStringField(dict, "status");
                    var remainingDays = ReadStringField(dict, "remaining_days")
                                     ?? ReadStringField(dict, "days_remaining")
                                     ?? ReadStringField(dict, "days_left");

                    System.Diagnostics.Trace.TraceInformation(
                        "[Subscription] Parsed — plan={0} status={1} start={2} end={3} days={4}",
                        planName, statusVal, startRaw, endRaw, remainingDays);

                    // Several properties keep a single source key (SubscriptionName,
                    // DaysRemaining, Status, SubscriptionStatus) or a shorter chain (ExpiryDate
                    // skips end_date and expiry). They can be null even when the merged
                    // counterpart is set. Only the two UTC dates are parsed; every other value
                    // stays as server text.
                    return new SubscriptionDto
                    {
                        PlanName           = planName,
                        SubscriptionName   = ReadStringField(dict, "subscription_name"),
                        StartDate          = startRaw,
                        EndDate            = endRaw,
                        ExpiryDate         = ReadStringField(dict, "expiry_date")
                                          ?? ReadStringField(dict, "valid_till")
                                          ?? ReadStringField(dict, "expires_at"),
                        RemainingDays      = remainingDays,
                        DaysRemaining      = ReadStringField(dict, "days_remaining"),
                        Status             = ReadStringField(dict, "status"),
                        SubscriptionStatus = ReadStringField(dict, "subscription_status"),
                        StartDateUtc       = ParseDateUtc(startRaw),
                        EndDateUtc         = ParseDateUtc(endRaw)
                    };
                }
            }
            catch (InvalidOperationException) { throw; }
            catch (Exception ex)
            {
                // Anything else, such as a network failure or a JSON parse error, is logged in
                // full and rewrapped with its type name, keeping the original as InnerException.
                // Callers therefore only need to catch InvalidOperationException.
                System.Diagnostics.Trace.TraceError(
                    "[Subscription] Unexpected error fetching {0}: {1}", endpoint, ex);
                throw new InvalidOperationException(ex.GetType().Name + ": " + ex.Message, ex);
            }
        }

        /// <summary>Best-effort message extraction from a JSON envelope, no throwing.</summary>
        private static string TryReadRootMessage(string json)
        {
            // Blank bodies skip parsing, and message is preferred over error. A body that is not
            // JSON is swallowed to null so the caller can still build its own message.
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                var root = ParseRoot(json);
                if (root.TryGetValue("message", out var m) && m != null) return Convert.ToString(m);
                if (root.TryGetValue("error", out var e) && e != null) return Convert.ToString(e);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Pick the subscription entry that should drive the UI:
        /// prefers <c>status: "active"</c> and a <c>profile_id</c> that matches the
        /// caller's session. Returns <c>null</c> when nothing in the array is active.
        /// </summary>
        private static Dictionary<string, object> SelectActiveSubscription(object[] array, string profileId)
        {
            // A blank profileId turns off profile matching, so the first active entry wins.
            bool filterByProfile = !string.IsNullOrWhiteSpace(profileId);
            Dictionary<string, object> firstActive = null;

            foreach (var item in array)
            {
                // Array members that are not JSON objects are ignored.
                var entry = item as Dictionary<string, object>;
                if (entry == null) continue;

                if (filterByProfile)
                {
                    // The owner id falls through profile_id, student_id, user_id and finally id.
                    // An entry carrying a different id is skipped, while an entry with no id at
                    // all stays a candidate.
                    var entryProfile = ReadStringField(entry, "profile_id")
                                    ?? ReadStringField(entry, "student_id")
                                    ?? ReadStringField(entry, "user_id")
                                    ?? ReadStringField(entry, "id");
                    if (entryProfile != null &&
                        !string.Equals(entryProfile, profileId, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                }

                var status = ReadStringField(entry, "status")
                          ?? ReadStringField(entry, "subscription_status");
                // Only entries whose status, or subscription_status when status is absent, equals
                // active (ignoring case) survive. A missing status rejects the entry.
                if (!string.Equals(status, "active", StringComparison.OrdinalIgnoreCase)) continue;

                // When filtering, an active entry that carries an id has already matched
                // profileId, so it is returned at once. Example: for profileId p1 and entries
                // [active/p2, active/no id, active/P1], the first is skipped, the second is
                // remembered and the third is returned.
                if (filterByProfile)
                {
                    var entryProfile = ReadStringField(entry, "profile_id")
                                    ?? ReadStringField(entry, "student_id")
                                    ?? ReadStringField(entry, "user_id")
                                    ?? ReadStringField(entry, "id");
                    if (entryProfile != null) return entry;
                }
                // Only the first fallback is kept. When filtering it is an id-less active entry;
                // otherwise it is simply the first active entry.
                if (firstActive == null) firstActive = entry;
            }

            return firstActive;
        }

        /// <summary>
        /// Servers in our data are inconsistent — same field can be
        /// <c>"14/11/2025"</c> (dd/MM/yyyy), <c>"2025-11-14 09:30:00"</c> (ISO),
        /// <c>"2025-11-14T09:30:00Z"</c> (ISO UTC), <c>"Nov 14, 2025"</c> (English),
        /// or even a Unix timestamp in seconds. The date parser tries each in turn.
        /// </summary>
        private static readonly string[] ExplicitDateFormats = new[]
        {
            "dd/MM/yyyy", "d/M/yyyy",
            "dd-MM-yyyy", "d-M-yyyy",
            "dd MMM yyyy", "d MMM yyyy",
            "yyyy/MM/dd"
        };

        /// <summary>
        /// The steps run in order and the first success wins, so ambiguous text is read by the
        /// earliest step that accepts it.
        /// </summary>
        private static DateTime? ParseDateUtc(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var trimmed = raw.Trim();

            // 1) ISO-8601 — what most servers emit, with or without offset.
            if (DateTime.TryParse(trimmed, null,
                    DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite |
                    DateTimeStyles.AllowInnerWhite | DateTimeStyles.RoundtripKind, out var iso))
            {
                // Step 1 uses the current culture. With RoundtripKind, an explicit offset or Z
                // gives a known kind. Text without one parses as Unspecified, which
                // ToUniversalTime treats as local time and shifts by the machine's offset.
                return iso.ToUniversalTime();
            }

            // 2) Invariant culture — covers "Nov 14, 2025", "14 Nov 2025", "2025-11-14".
            if (DateTime.TryParse(trimmed, CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces, out var inv))
            {
                // Steps 2 and 3 only relabel the parsed wall-clock time as UTC without shifting
                // it.
                return DateTime.SpecifyKind(inv, DateTimeKind.Utc);
            }

            // 3) Explicit formats — day-first notation, used by Indian/EU servers.
            if (DateTime.TryParseExact(trimmed, ExplicitDateFormats,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces, out var exact))
            {
                // When the current culture reads month first, a day-first string with a day above
                // 12 fails both readings above and is parsed here. A string whose day and month
                // are both 12 or less may already have been taken by an earlier step.
                return DateTime.SpecifyKind(exact, DateTimeKind.Utc);
            }

            // 4) Unix timestamp in epoch seconds.
            if (long.TryParse(trimmed, out var asInt) && asInt > 0)
            {
                // Zero and negative values are excluded by the guard above. Values outside the
                // supported range throw in FromUnixTimeSeconds and fall through to null.
                try
                {
                    return DateTimeOffset.FromUnixTimeSeconds(asInt).UtcDateTime;
                }
                catch { /* fall through to null */ }
            }

            return null;
        }

        /// <summary>
        /// Any non-null value is converted with Convert.ToString, so numbers and booleans come back
        /// as text, with a bool as True or False. An empty string is returned as-is rather than
        /// null.
        /// </summary>
        private static string ReadStringField(Dictionary<string, object> dict, string key)
        {
            return dict.TryGetValue(key, out var v) && v != null ? Convert.ToString(v) : null;
        }

        /// <summary>
        /// Posts the chosen profile id and turns the reply into an AuthResultDto carrying the token
        /// and an updated copy of the session. This method does not write that session back to the
        /// store. A blank id fails locally without sending a request.
        /// </summary>
        public async Task<AuthResultDto> SwitchProfileAsync(string profileId)
        {
            if (string.IsNullOrWhiteSpace(profileId))
            {
                return new AuthResultDto { IsSuccess = false, Message = "Select a profile to continue." };
            }

            try
            {
                var body = new Dictionary<string, object>
                {
                    { "profile_id", profileId }
                };

                var serializer = new JavaScriptSerializer();
                var jsonBody = serializer.Serialize(body);

                using (var request = BuildAuthorizedRequest(HttpMethod.Post, _switchProfileEndpoint))
                {
                    request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                    using (var response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                    {
                        // The body is read before the status check so an error reply's own message
                        // can be used. An empty body decides success from the status code alone.
                        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                        if (string.IsNullOrWhiteSpace(json))
                        {
                            return new AuthResultDto
                            {
                                IsSuccess = response.IsSuccessStatusCode,
                                Message = response.IsSuccessStatusCode
                                    ? "Profile switched successfully."
                                    : "The server returned an empty response."
                            };
                        }

                        // The stored session is loaded again here as the base for the merge and
                        // for the token fallback.
                        var result = ParseSwitchProfileResult(json, _userSessionStore.Load(), profileId);
                        // A failure status overrides any success flag in the body. A message
                        // supplied by the server is kept in preference to the generic one.
                        if (!response.IsSuccessStatusCode)
                        {
                            result.IsSuccess = false;
                            if (string.IsNullOrWhiteSpace(result.Message))
                            {
                                result.Message = "Profile switch failed with status " + ((int)response.StatusCode).ToString() + ".";
                            }
                        }
                        else if (string.IsNullOrWhiteSpace(result.Message))
                        {
                            result.Message = "Profile switched successfully.";
                        }

                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including malformed JSON in the reply, becomes a failed result
                // whose message ends with the exception text.
                return new AuthResultDto { IsSuccess = false, Message = "Unable to switch profile. " + ex.Message };
            }
        }
        /// <summary>
        /// The reason key is sent only when non-blank. A 401 here is treated as just another
        /// non-success status: it returns false without raising the unauthorized event.
        /// </summary>
        public async Task<bool> SubmitClassChangeAsync(string standardId, string reason)
        {
            try
            {
                var body = new Dictionary<string, object>
                {
                    { "standard_id", standardId }
                };
                if (!string.IsNullOrWhiteSpace(reason))
                    body["reason"] = reason;

                var serializer = new JavaScriptSerializer();
                var jsonBody = serializer.Serialize(body);

                using (var request = BuildAuthorizedRequest(HttpMethod.Post, _classChangeEndpoint))
                {
                    request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                    using (var response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode) return false;

                        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var root = ParseRoot(json);
                        if (root.TryGetValue("success", out var successVal) && successVal != null)
                        {
                            if (bool.TryParse(Convert.ToString(successVal), out var parsed)) return parsed;
                        }
                        return true; // Non-envelope success response → treat as OK
                    }
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Adds null-on-exception on top of the null results the inner helper already returns for a
        /// 401, a failure status or a missing data node.
        /// </summary>
        private async Task<T> GetEnvelopeDataAsync<T>(string endpoint) where T : class
        {
            try
            {
                return await SendGetAndExtractObjectAsync<T>(_httpClient, endpoint).ConfigureAwait(false);
            }
            catch { return null; }
        }

        /// <summary>
        /// Swallows exceptions into an empty list, so list getters routed through here never hand
        /// null to their callers.
        /// </summary>
        private async Task<IList<T>> GetEnvelopeListAsync<T>(string endpoint) where T : class
        {
            try
            {
                return await SendGetAndExtractListAsync<T>(_httpClient, endpoint).ConfigureAwait(false);
            }
            catch { return new List<T>(); }
        }

        private async Task<IList<T>> PostEnvelopeListAsync<T>(string endpoint, Dictionary<string, object> body) where T : class
        {
            try
            {
                return await SendPostAndExtractListAsync<T>(_httpClient, endpoint, body).ConfigureAwait(false);
            }
            catch { return new List<T>(); }
        }

        /// <summary>
        /// Deserialisation runs inside the using blocks. A data node that cannot map to T throws
        /// and is left to the caller's wrapper.
        /// </summary>
        private async Task<T> SendGetAndExtractObjectAsync<T>(HttpClient client, string endpoint) where T : class
        {
            using (var request = BuildAuthorizedRequest(HttpMethod.Get, endpoint))
            using (var response = await client.SendAsync(request).ConfigureAwait(false))
            {
                // Only this status notifies session listeners; other failures return null
                // silently.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    ApiEvents.RaiseUnauthorized();
                    return null;
                }

                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var root = ParseRoot(json);

                if (!root.TryGetValue("data", out var data) || data == null)
                {
                    return null;
                }

                return DeserializeFromObject<T>(data);
            }
        }

        private async Task<IList<T>> SendGetAndExtractListAsync<T>(HttpClient client, string endpoint) where T : class
        {
            using (var request = BuildAuthorizedRequest(HttpMethod.Get, endpoint))
            using (var response = await client.SendAsync(request).ConfigureAwait(false))
            {
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    ApiEvents.RaiseUnauthorized();
                    return new List<T>();
                }

                if (!response.IsSuccessStatusCode)
                {
                    return new List<T>();
                }

                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var root = ParseRoot(json);

                if (!root.TryGetValue("data", out var data) || data == null)
                {
                    return new List<T>();
                }

                // A data node that is an object rather than an array yields an empty list, not a
                // one-item list.
                if (!(data is object[] list))
                {
                    return new List<T>();
                }

                var result = new List<T>();
                for (var index = 0; index < list.Length; index++)
                {
                    // Items that deserialise to null are dropped, so the result can be shorter
                    // than the array.
                    var item = DeserializeFromObject<T>(list[index]);
                    if (item != null)
                    {
                        result.Add(item);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Same unpacking as SendGetAndExtractListAsync, but with a JSON body. The body is
        /// serialised before any request is built, so a body that cannot be serialised throws to
        /// the caller's wrapper.
        /// </summary>
        private async Task<IList<T>> SendPostAndExtractListAsync<T>(HttpClient client, string endpoint, Dictionary<string, object> body) where T : class
        {
            var serializer = new JavaScriptSerializer();
            var jsonBody = serializer.Serialize(body);

            using (var request = BuildAuthorizedRequest(HttpMethod.Post, endpoint))
            {
                request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                using (var response = await client.SendAsync(request).ConfigureAwait(false))
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        ApiEvents.RaiseUnauthorized();
                        return new List<T>();
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        return new List<T>();
                    }

                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var root = ParseRoot(json);

                    if (!root.TryGetValue("data", out var data) || data == null)
                    {
                        return new List<T>();
                    }

                    if (!(data is object[] list))
                    {
                        return new List<T>();
                    }

                    var result = new List<T>();
                    for (var index = 0; index < list.Length; index++)
                    {
                        var item = DeserializeFromObject<T>(list[index]);
                        if (item != null)
                        {
                            result.Add(item);
                        }
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// Loads the session on every call, so a refreshed or cleared token takes effect on the
        /// next request. With no session or a blank token, the request goes out without an
        /// Authorization header. The caller owns and disposes the returned message.
        /// </summary>
        private HttpRequestMessage BuildAuthorizedRequest(HttpMethod method, string endpoint)
        {
            var request = new HttpRequestMessage(method, endpoint);
            var session = _userSessionStore.Load();
            if (session != null && !string.IsNullOrWhiteSpace(session.AccessToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
            }

            return request;
        }

        /// <summary>
        /// Non-object roots such as an array, string or number become an empty dictionary, which
        /// callers read as a missing data field. Malformed JSON makes DeserializeObject throw.
        /// </summary>
        private static Dictionary<string, object> ParseRoot(string json)
        {
            var serializer = new JavaScriptSerializer();
            return serializer.DeserializeObject(json) as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// Converts the loosely typed dictionary or array graph back to JSON text and reads it with
        /// DataContractJsonSerializer, so T's data contract decides which JSON names fill which
        /// members. Incompatible input throws, and the as cast turns a result that is not a T into
        /// null.
        /// </summary>
        private static T DeserializeFromObject<T>(object value) where T : class
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            var legacySerializer = new JavaScriptSerializer();
            var json = legacySerializer.Serialize(value);

            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return serializer.ReadObject(stream) as T;
            }
        }

        /// <summary>
        /// IsSuccess starts true and changes only when a success value parses as a boolean. Message
        /// and token are taken from the root when present.
        /// </summary>
        private static AuthResultDto ParseSwitchProfileResult(string json, AuthResultDto existingSession, string requestedProfileId)
        {
            var root = ParseRoot(json);
            var result = new AuthResultDto { IsSuccess = true };

            if (root.TryGetValue("success", out var successValue) && successValue != null)
            {
                bool isSuccess;
                if (bool.TryParse(Convert.ToString(successValue), out isSuccess))
                {
                    result.IsSuccess = isSuccess;
                }
            }

            if (root.TryGetValue("message", out var messageValue) && messageValue != null)
            {
                result.Message = Convert.ToString(messageValue);
            }

            if (root.TryGetValue("token", out var tokenValue) && tokenValue != null)
            {
                result.AccessToken = Convert.ToString(tokenValue);
            }

            // The stored session is copied rather than edited, so a failed switch leaves the
            // store's object untouched. The requested id is applied first and can then be
            // overwritten by ids in the reply.
            var session = CloneSession(existingSession == null ? null : existingSession.Session) ?? new AuthSessionDto();
            if (!string.IsNullOrWhiteSpace(requestedProfileId))
            {
                session.ProfileId = requestedProfileId;
            }

            // When data is an object, a nested token fills in only if the root had none. Session
            // fields come from data.user when that is an object, otherwise from data itself. Ids
            // in data.profile are applied last, so they win.
            if (root.TryGetValue("data", out var dataValue) && dataValue is Dictionary<string, object> data)
            {
                if (string.IsNullOrWhiteSpace(result.AccessToken) && data.TryGetValue("token", out var nestedToken) && nestedToken != null)
                {
                    result.AccessToken = Convert.ToString(nestedToken);
                }

                if (data.TryGetValue("user", out var userValue) && userValue is Dictionary<string, object>)
                {
                    var userSession = DeserializeFromObject<AuthSessionDto>(userValue);
                    MergeSession(session, userSession);
                }
                else
                {
                    MergeSession(session, DeserializeFromObject<AuthSessionDto>(data));
                }

                if (data.TryGetValue("profile", out var profileValue) && profileValue is Dictionary<string, object> profile)
                {
                    ApplyProfileMetadata(session, profile);
                }
            }

            // As a last resort the previous token is kept, so a reply without any token still
            // yields a usable token when a session was stored.
            if (string.IsNullOrWhiteSpace(result.AccessToken) && existingSession != null)
            {
                result.AccessToken = existingSession.AccessToken;
            }

            result.Session = session;
            return result;
        }

        /// <summary>
        /// Copies six identity fields into a new object. A null input gives null, so the caller can
        /// substitute an empty session.
        /// </summary>
        private static AuthSessionDto CloneSession(AuthSessionDto session)
        {
            if (session == null)
            {
                return null;
            }

            return new AuthSessionDto
            {
                UserId = session.UserId,
                ProfileId = session.ProfileId,
                StudentId = session.StudentId,
                UserTypeId = session.UserTypeId,
                MobileNumber = session.MobileNumber,
                Type = session.Type
            };
        }

        /// <summary>
        /// Only non-blank source values overwrite, so a reply missing a field never clears what the
        /// stored session already had.
        /// </summary>
        private static void MergeSession(AuthSessionDto target, AuthSessionDto source)
        {
            if (target == null || source == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(source.UserId)) target.UserId = source.UserId;
            if (!string.IsNullOrWhiteSpace(source.ProfileId)) target.ProfileId = source.ProfileId;
            if (!string.IsNullOrWhiteSpace(source.StudentId)) target.StudentId = source.StudentId;
            if (!string.IsNullOrWhiteSpace(source.UserTypeId)) target.UserTypeId = source.UserTypeId;
            if (!string.IsNullOrWhiteSpace(source.MobileNumber)) target.MobileNumber = source.MobileNumber;
            if (!string.IsNullOrWhiteSpace(source.Type)) target.Type = source.Type;
        }

        /// <summary>
        /// profile_id is preferred over id, and a missing key keeps the session's current value.
        /// Example: {id: 7} sets ProfileId to 7 and leaves StudentId unchanged.
        /// </summary>
        private static void ApplyProfileMetadata(AuthSessionDto session, IDictionary<string, object> profile)
        {
            if (session == null || profile == null)
            {
                return;
            }

            session.ProfileId = Read(profile, "profile_id", "id") ?? session.ProfileId;
            session.StudentId = Read(profile, "student_id") ?? session.StudentId;
        }

        /// <summary>
        /// Returns the first key whose value is present and non-null, converted to text, or null if
        /// none match. The order of the keys sets their priority.
        /// </summary>
        private static string Read(IDictionary<string, object> source, params string[] keys)
        {
            for (var index = 0; index < keys.Length; index++)
            {
                if (source.TryGetValue(keys[index], out var value) && value != null)
                {
                    return Convert.ToString(value);
                }
            }

            return null;
        }
    }
}
