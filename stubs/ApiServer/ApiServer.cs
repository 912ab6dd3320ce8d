// Stand-in for the two remote servers the QuameTec program talks to, which can't be had here: the study API
// (ApiBaseUrl; every client in 002_QuameTecInfrastructure/src/Api) and the field-install/licence API
// (FieldInstallApiBaseUrl; FieldInstallApiClient, LicenseSyncApiClient). It serves the requests those clients send
// and answers in the JSON shapes they parse, from state kept in memory and seeded from seed.json beside it.
// It listens on http://127.0.0.1:<port>/ only; both settings point at that address.
// OTPs are printed on the console (it stands in for the SMS gateway). Billing and licences stay in force:
// payment/subscription answers that there is no active subscription unless a test calls SetSubscription in-process
// (there is no HTTP route for it), the free trial has no days left, and install requests are stored but never
// approved, so no licence token is ever issued and license-status is refused.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace QuameTec.Stubs
{
    public sealed class ApiServer : IDisposable
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private readonly object _gate = new object();
        private readonly HttpListener _listener = new HttpListener();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly Random _random = new Random();
        private readonly Dictionary<string, List<Dictionary<string, object>>> _tables = new Dictionary<string, List<Dictionary<string, object>>>();
        private readonly Dictionary<string, object> _settings;
        private readonly int _deviceLimit;
        private readonly string _filesFolder;
        private readonly Dictionary<string, KeyValuePair<string, DateTime>> _otps = new Dictionary<string, KeyValuePair<string, DateTime>>();
        private readonly HashSet<string> _verifiedSignups = new HashSet<string>();
        private readonly List<Device> _devices = new List<Device>();
        private readonly Dictionary<string, bool> _completedTopics = new Dictionary<string, bool>();
        private readonly Dictionary<string, double> _positions = new Dictionary<string, double>();
        private readonly List<string> _bookmarks = new List<string>();
        private readonly List<Attempt> _attempts = new List<Attempt>();
        private readonly List<KeyValuePair<string, DateTime>> _activity = new List<KeyValuePair<string, DateTime>>();
        private readonly List<Dictionary<string, object>> _subscriptions = new List<Dictionary<string, object>>();
        private readonly List<Dictionary<string, object>> _installRequests = new List<Dictionary<string, object>>();
        private readonly List<Dictionary<string, object>> _submissions = new List<Dictionary<string, object>>();
        private readonly Dictionary<string, int> _paperViews = new Dictionary<string, int>();
        private int _nextId = 1000;

        public ApiServer(int port, string seedPath = null)
        {
            BaseUrl = "http://127.0.0.1:" + port + "/";
            seedPath = seedPath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json");
            _filesFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(seedPath)), "files");
            var seed = (Dictionary<string, object>)_json.DeserializeObject(File.ReadAllText(seedPath).Replace("{base}", BaseUrl));
            foreach (var pair in seed)
            {
                if (pair.Value is object[] rows)
                {
                    _tables[pair.Key] = rows.Cast<Dictionary<string, object>>().ToList();
                }
            }

            _settings = (Dictionary<string, object>)seed["settings"];
            _deviceLimit = Convert.ToInt32(seed["device_limit"], Inv);
        }

        public string BaseUrl { get; }

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0], Inv) : 5080;
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            using (var server = new ApiServer(port))
            {
                server.Start();
                Console.WriteLine("QuameTec API stand-in listening at " + server.BaseUrl + " (Ctrl+C stops it)");
                stop.WaitOne();
            }
        }

        public void Start()
        {
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        /// <summary>The OTP last sent to this mobile number (what the SMS would carry), or null.</summary>
        public string OtpFor(string mobileNumber)
        {
            lock (_gate)
            {
                return _otps.TryGetValue(mobileNumber, out var otp) ? otp.Key : null;
            }
        }

        /// <summary>
        /// Records a paid subscription for a student profile. Only callers in this process (tests) can do this:
        /// no HTTP route reaches it.
        /// </summary>
        public void SetSubscription(string profileId, string planId, int days)
        {
            lock (_gate)
            {
                _subscriptions.Add(D(
                    "profile_id", profileId,
                    "plan_name", Str(Find("plans", "plan_id", planId), "plan_name"),
                    "start", DateTime.UtcNow.Date,
                    "end", DateTime.UtcNow.Date.AddDays(days)));
            }
        }

        /// <summary>
        /// The bodies received on a submission route (ai/class-change/request, counselling/submit), oldest first,
        /// as copies. Only callers in this process (tests) can read them: no HTTP route does.
        /// </summary>
        public IList<Dictionary<string, object>> SubmissionsTo(string route)
        {
            lock (_gate)
            {
                return _submissions.Where(s => Str(s, "_route") == route).Select(s => new Dictionary<string, object>(s)).ToList();
            }
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var path = request.Url.AbsolutePath.Trim('/');
                byte[] bytes;
                if (request.HttpMethod == "GET" && path.StartsWith("files/", StringComparison.Ordinal))
                {
                    // Video, PDF and image URLs in seed.json point here.
                    var file = Path.Combine(_filesFolder, Path.GetFileName(Uri.UnescapeDataString(path.Substring(6))));
                    response.StatusCode = File.Exists(file) ? 200 : 404;
                    bytes = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
                }
                else
                {
                    string text;
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        text = reader.ReadToEnd();
                    }

                    var body = string.IsNullOrWhiteSpace(text) ? null : _json.DeserializeObject(text) as Dictionary<string, object>;
                    var auth = request.Headers["Authorization"] ?? string.Empty;
                    var token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : null;
                    lock (_gate)
                    {
                        var reply = Route(request.HttpMethod, path, body ?? new Dictionary<string, object>(), request, token);
                        response.StatusCode = reply.Key;
                        bytes = Encoding.UTF8.GetBytes(_json.Serialize(reply.Value));
                    }

                    response.ContentType = "application/json; charset=utf-8";
                }

                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                Console.WriteLine(request.HttpMethod + " " + request.Url.AbsolutePath + " failed: " + ex.Message);
                response.StatusCode = ex is ArgumentException || ex is InvalidOperationException ? 400 : 500;
            }
            finally
            {
                response.Close();
            }
        }

        private KeyValuePair<int, object> Route(string method, string path, Dictionary<string, object> body, HttpListenerRequest request, string token)
        {
            var seg = path.Split('/');
            if (seg[0] == "installations")
            {
                return FieldInstall(method, seg, body);
            }

            var mobile = Str(body, "mobileNumber");
            switch (method + " " + path)
            {
                case "GET general/business-settings":
                    return Ok(new { success = true, data = _settings });
                case "GET general/faqs":
                    return Ok(new { success = true, data = Table("faqs") });
                case "GET auth/user-types":
                    return Ok(new { success = true, data = Table("user_types") });
                case "GET auth/getallboards":
                    return Ok(new { success = true, data = Table("boards") });
                case "POST auth/getmediums":
                    return Ok(new { success = true, data = Where("mediums", "board_id", Str(body, "board_id")).Select(row => WithId(row, "medium_id")) });
                case "POST auth/getstandards":
                    return Ok(new { success = true, data = Where("standards", "medium_id", Str(body, "medium_id")).Select(row => WithId(row, "standard_id")) });
                case "POST auth/login":
                    return Find("users", "mobile_number", mobile) == null
                        ? Fail(404, "This mobile number is not registered. Please sign up.")
                        : SendOtp(mobile);
                case "POST auth/phone/send-otp":
                    return Find("users", "mobile_number", mobile) != null
                        ? Fail(409, "This mobile number is already registered. Please log in.")
                        : SendOtp(mobile);
                case "POST auth/login/verify-otp":
                {
                    var user = Find("users", "mobile_number", mobile);
                    var error = user == null ? "This mobile number is not registered. Please sign up." : CheckOtp(mobile, Str(body, "otp"));
                    if (error != null)
                    {
                        return Fail(400, error);
                    }

                    var active = _devices.Where(d => d.UserId == Str(user, "user_id") && d.Expires > DateTime.UtcNow).ToList();
                    if (active.Count >= _deviceLimit)
                    {
                        // The OTP stays valid so the sign-in can be retried once a device is removed.
                        return new KeyValuePair<int, object>(403, new
                        {
                            success = false,
                            code = "DEVICE_LIMIT_REACHED",
                            message = "You are signed in on " + active.Count + " devices, the most allowed. Remove one to continue.",
                            devices = active.Select(d => DeviceJson(d, null))
                        });
                    }

                    _otps.Remove(mobile);
                    return SignIn(user, Where("students", "user_id", Str(user, "user_id")).First(), request, "Login successful.");
                }
                case "POST auth/phone/verify-otp":
                {
                    var error = CheckOtp(mobile, Str(body, "otp"));
                    if (error != null)
                    {
                        return Fail(400, error);
                    }

                    _otps.Remove(mobile);
                    _verifiedSignups.Add(mobile);
                    return Ok(new { success = true, message = "Mobile number verified." });
                }
                case "POST student/upstudents":
                    return SignUp(body, request);
            }

            if (method == "DELETE" && seg.Length == 2 && seg[0] == "devices")
            {
                // The device list a removal picks from is only shown after a valid OTP or to a signed-in user.
                var device = _devices.FirstOrDefault(d => d.Jti == seg[1]);
                if (device == null)
                {
                    return Fail(404, "Device not found.");
                }

                _devices.Remove(device);
                return Ok(new { success = true, message = "Device removed." });
            }

            var session = _devices.FirstOrDefault(d => token != null && d.Token == token && d.Expires > DateTime.UtcNow);
            if (session == null)
            {
                return Fail(401, "Unauthenticated. Please log in again.");
            }

            session.LastActive = DateTime.UtcNow;
            return StudentRoute(method, path, seg, body, request, session);
        }

        private KeyValuePair<int, object> StudentRoute(string method, string path, string[] seg, Dictionary<string, object> body, HttpListenerRequest request, Device session)
        {
            var student = Find("students", "student_id", session.ProfileId);
            var user = Find("users", "user_id", session.UserId);
            var profileId = session.ProfileId;
            var subjects = Where("students", "student_id", profileId).SelectMany(s => Where("subjects", "standard_id", Str(s, "standard_id"))).ToList();
            var done = _attempts.Where(a => a.ProfileId == profileId && a.Completed.HasValue).ToList();
            if (method == "DELETE" && seg.Length == 3 && seg[0] == "student" && seg[1] == "bookmark")
            {
                return _bookmarks.Remove(profileId + ":" + seg[2]) ? Ok(new { success = true, message = "Bookmark removed." }) : Fail(404, "Bookmark not found.");
            }

            switch (method + " " + path)
            {
                case "GET student/profile":
                    return Ok(new { success = true, data = Profile(student) });
                case "GET student/list":
                    return Ok(new
                    {
                        success = true,
                        data = Where("students", "user_id", session.UserId).Select(s =>
                        {
                            var p = Profile(s);
                            p["is_active"] = Str(s, "student_id") == profileId ? "1" : "0";
                            return p;
                        })
                    });
                case "POST student/create-session":
                {
                    var target = Where("students", "user_id", session.UserId).FirstOrDefault(s => Str(s, "student_id") == Str(body, "profile_id"));
                    if (target == null)
                    {
                        return Fail(404, "Profile not found.");
                    }

                    session.ProfileId = Str(target, "student_id");
                    return Ok(new
                    {
                        success = true,
                        message = "Profile switched.",
                        data = new { user = SessionData(user, target), profile = new { profile_id = session.ProfileId, student_id = session.ProfileId } }
                    });
                }
                case "GET devices":
                    return Ok(new { success = true, data = _devices.Where(d => d.UserId == session.UserId && d.Expires > DateTime.UtcNow).Select(d => DeviceJson(d, session.Jti)) });
                case "GET payment/subscription":
                    return Ok(new
                    {
                        success = true,
                        message = _subscriptions.Any(s => Str(s, "profile_id") == profileId && (DateTime)s["end"] >= DateTime.UtcNow.Date) ? "Subscription found." : "No active subscription.",
                        data = _subscriptions.Where(s => Str(s, "profile_id") == profileId).Select(s =>
                        {
                            var end = (DateTime)s["end"];
                            return new
                            {
                                profile_id = profileId,
                                plan_name = Str(s, "plan_name"),
                                start_date = ((DateTime)s["start"]).ToString("yyyy-MM-dd'T'00:00:00'Z'", Inv),
                                end_date = end.ToString("yyyy-MM-dd'T'23:59:59'Z'", Inv),
                                remaining_days = Math.Max(0, (end - DateTime.UtcNow.Date).Days).ToString(Inv),
                                status = end >= DateTime.UtcNow.Date ? "active" : "expired"
                            };
                        })
                    });
                case "GET student/free-trial-days":
                    // The trial has no days: it ends on the day the student registered.
                    return Ok(new { success = true, data = new { free_trial_days = "0", remaining_days = "0", is_trial = false, trial_end_date = Str(user, "created_at") } });
                case "GET student/subscription/plans":
                    return Ok(new { success = true, data = Table("plans") });
                case "GET student/subjects":
                    return Ok(new { success = true, data = subjects.Select(s => new { subject_id = Str(s, "subject_id"), subject_name = Str(s, "subject_name"), image_url = Str(s, "image_url") }) });
                case "POST student/chapters":
                {
                    var chapters = Where("chapters", "subject_id", Str(body, "subject_id")).Select(ChapterJson).ToList();
                    return Ok(new
                    {
                        success = true,
                        data = new
                        {
                            chapters,
                            totals = new
                            {
                                total_lessons = chapters.Sum(c => int.Parse((string)c["total_topics"], Inv)),
                                total_exercises = chapters.Sum(c => int.Parse((string)c["total_exercises"], Inv)),
                                total_tests = chapters.Sum(c => int.Parse((string)c["total_tests"], Inv))
                            }
                        }
                    });
                }
                case "POST student/getlesson":
                {
                    var chapter = Find("chapters", "chapter_id", Str(body, "chapter_id"));
                    var subject = Find("subjects", "subject_id", Str(chapter, "subject_id"));
                    return Ok(new
                    {
                        success = true,
                        data = Where("topics", "chapter_id", Str(body, "chapter_id")).OrderBy(t => Convert.ToInt32(t["display_order"], Inv)).Select(t => new
                        {
                            topic_id = Str(t, "topic_id"),
                            topic_name = Str(t, "topic_name"),
                            topic_description = Str(t, "topic_description"),
                            video_url = Str(t, "video_url"),
                            type = Str(t, "type"),
                            chapter_name = Str(chapter, "chapter_name"),
                            subject_name = Str(subject, "subject_name"),
                            display_order = Convert.ToInt32(t["display_order"], Inv),
                            last_position_seconds = (_positions.TryGetValue(profileId + ":" + Str(t, "topic_id"), out var seconds) ? seconds : 0).ToString(Inv),
                            is_completed = IsCompleted(profileId, Str(t, "topic_id")) ? "1" : "0"
                        })
                    });
                }
                case "POST student/progress/update":
                {
                    var topicId = Str(body, "topic_id");
                    if (Find("topics", "topic_id", topicId) == null)
                    {
                        return Fail(404, "Topic not found.");
                    }

                    _positions[profileId + ":" + topicId] = Convert.ToDouble(body.TryGetValue("last_position_seconds", out var p) ? p : 0, Inv);
                    _completedTopics[profileId + ":" + topicId] = IsCompleted(profileId, topicId) || Str(body, "is_completed") == "1";
                    _activity.Add(new KeyValuePair<string, DateTime>(profileId, DateTime.UtcNow));
                    return Ok(new { success = true, message = "Progress saved." });
                }
                case "POST student/bookmark":
                {
                    var chapterId = Str(body, "chapter_id");
                    if (Find("chapters", "chapter_id", chapterId) == null)
                    {
                        return Fail(404, "Chapter not found.");
                    }

                    if (!_bookmarks.Contains(profileId + ":" + chapterId))
                    {
                        _bookmarks.Add(profileId + ":" + chapterId);
                    }

                    return Ok(new { success = true, message = "Bookmarked." });
                }
                case "GET student/bookmarks":
                    return Ok(new
                    {
                        success = true,
                        data = _bookmarks.Where(b => b.StartsWith(profileId + ":", StringComparison.Ordinal)).Select(b =>
                        {
                            var chapter = Find("chapters", "chapter_id", b.Substring(profileId.Length + 1));
                            return new { chapter_id = Str(chapter, "chapter_id"), chapter_name = Str(chapter, "chapter_name"), subject_name = Str(Find("subjects", "subject_id", Str(chapter, "subject_id")), "subject_name") };
                        })
                    });
                case "GET student/student-stats-dashboard":
                    return Ok(new
                    {
                        success = true,
                        data = new
                        {
                            total_topics_completed = _completedTopics.Count(c => c.Value && c.Key.StartsWith(profileId + ":", StringComparison.Ordinal)).ToString(Inv),
                            total_tests_completed = done.Count(a => a.Kind == "test").ToString(Inv),
                            total_mistakes = done.Sum(a => a.Answers.Count - a.Correct).ToString(Inv),
                            avg_correct_answers = (done.Count == 0 ? 0 : done.Average(a => a.Percent)).ToString("0.##", Inv),
                            total_ai_quiz_completed = done.Count(a => a.Kind == "quiz").ToString(Inv),
                            total_chapters_completed = subjects.SelectMany(s => Where("chapters", "subject_id", Str(s, "subject_id")))
                                .Count(c => Where("topics", "chapter_id", Str(c, "chapter_id")).All(t => IsCompleted(profileId, Str(t, "topic_id")))).ToString(Inv)
                        }
                    });
                case "GET student/completed-count":
                case "GET progress/subject-video-progress":
                    return Ok(new
                    {
                        success = true,
                        data = subjects.Select(s =>
                        {
                            var topics = Where("chapters", "subject_id", Str(s, "subject_id")).SelectMany(c => Where("topics", "chapter_id", Str(c, "chapter_id"))).ToList();
                            var completed = topics.Count(t => IsCompleted(profileId, Str(t, "topic_id")));
                            var percent = (topics.Count == 0 ? 0 : completed * 100.0 / topics.Count).ToString("0.##", Inv);
                            return D("subject_id", Str(s, "subject_id"), "subject_name", Str(s, "subject_name"), "image_url", Str(s, "image_url"),
                                "completed_count", completed.ToString(Inv), "total_count", topics.Count.ToString(Inv),
                                path == "student/completed-count" ? "progress_percent" : "video_percent", percent);
                        })
                    });
                case "POST reports/monthly-grades":
                {
                    var year = Convert.ToInt32(body["year"], Inv);
                    return Ok(new
                    {
                        success = true,
                        data = Enumerable.Range(1, 12).Select(m =>
                        {
                            var inMonth = done.Where(a => a.Completed.Value.Year == year && a.Completed.Value.Month == m).ToList();
                            var average = inMonth.Count == 0 ? 0 : inMonth.Average(a => a.Percent);
                            return new
                            {
                                month = m.ToString(Inv),
                                month_name = Inv.DateTimeFormat.GetMonthName(m),
                                average = average.ToString("0.##", Inv),
                                grade = inMonth.Count == 0 ? "-" : average >= 80 ? "A" : average >= 60 ? "B" : average >= 40 ? "C" : "D"
                            };
                        })
                    });
                }
                case "POST progress/monthly-activity":
                {
                    var year = Convert.ToInt32(body["year"], Inv);
                    var month = Convert.ToInt32(body["month"], Inv);
                    var events = _activity.Where(a => a.Key == profileId && a.Value.Year == year && a.Value.Month == month).ToList();
                    var dates = events.Select(a => a.Value.ToString("yyyy-MM-dd", Inv)).Distinct().ToList();
                    return Ok(new
                    {
                        success = true,
                        data = new { study_days = dates.Count.ToString(Inv), total_days = DateTime.DaysInMonth(year, month).ToString(Inv), active_dates = dates, activity_count = events.Count.ToString(Inv) }
                    });
                }
                case "POST ai/class-change/request":
                case "POST counselling/submit":
                    if (path.StartsWith("ai/", StringComparison.Ordinal) && Find("standards", "standard_id", Str(body, "standard_id")) == null)
                    {
                        return Fail(404, "Standard not found.");
                    }

                    // Kept for the back office, which decides on them; nothing here acts on them.
                    body["_route"] = path;
                    body["_profile_id"] = profileId;
                    _submissions.Add(body);
                    return Ok(new { success = true, message = "Request submitted. We will get back to you soon." });
                case "GET exampaper/exam-papers":
                    return Ok(new
                    {
                        success = true,
                        data = Table("exam_papers").Where(p => subjects.Any(s => Str(s, "subject_id") == Str(p, "subject_id"))).Select(p => new
                        {
                            paper_id = Str(p, "paper_id"),
                            subject_id = Str(p, "subject_id"),
                            subject_name = Str(Find("subjects", "subject_id", Str(p, "subject_id")), "subject_name"),
                            paper_type = Str(p, "paper_type"),
                            paper_name = Str(p, "paper_name"),
                            set = Str(p, "set"),
                            chapter_id = Str(p, "chapter_id"),
                            chapter_name = Str(Find("chapters", "chapter_id", Str(p, "chapter_id")), "chapter_name"),
                            question_pdf_url = Str(p, "question_pdf_url"),
                            answer_pdf_url = Str(p, "answer_pdf_url"),
                            view_count = (_paperViews.TryGetValue(Str(p, "paper_id"), out var views) ? views : 0).ToString(Inv),
                            status = Str(p, "status")
                        })
                    });
                case "POST exampaper/updateViewCount":
                {
                    var paperId = Str(body, "paper_id");
                    if (Find("exam_papers", "paper_id", paperId) == null)
                    {
                        return Fail(404, "Paper not found.");
                    }

                    _paperViews[paperId] = (_paperViews.TryGetValue(paperId, out var count) ? count : 0) + 1;
                    return Ok(new { success = true, message = "View counted." });
                }
                case "GET library/books":
                    return Ok(new { success = true, data = new { books = Where("books", "subject_id", request.QueryString["subject_id"] ?? string.Empty) } });
                case "GET relearn/subject-mistakes":
                    return Ok(new
                    {
                        success = true,
                        data = subjects.Select(s => new { s, attempts = done.Where(a => a.SubjectId == Str(s, "subject_id")).ToList() })
                            .Where(x => x.attempts.Count > 0)
                            .Select(x => new
                            {
                                subject_id = Str(x.s, "subject_id"),
                                subject_name = Str(x.s, "subject_name"),
                                chapters_attempted = x.attempts.Select(a => a.ChapterId).Distinct().Count().ToString(Inv),
                                total_mistakes = x.attempts.Sum(a => a.Answers.Count - a.Correct).ToString(Inv)
                            })
                    });
            }

            return TestRoute(method, path, body, session, subjects);
        }

        private KeyValuePair<int, object> TestRoute(string method, string path, Dictionary<string, object> body, Device session, List<Dictionary<string, object>> subjects)
        {
            var profileId = session.ProfileId;
            var attempt = _attempts.FirstOrDefault(a => a.ProfileId == profileId && a.Id.ToString(Inv) == Str(body, body.ContainsKey("attempt_id") ? "attempt_id" : "id"));
            switch (method + " " + path)
            {
                case "POST student/tests/by-chapter":
                    return Ok(new { success = true, data = new { tests = Where("tests", "chapter_id", Str(body, "chapter_id")).Select(t => TestJson(t, profileId)) } });
                case "POST test/test-details":
                {
                    var test = Find("tests", "test_id", Str(body, "test_id"));
                    return test == null ? Fail(404, "Test not found.") : Ok(new { success = true, data = new { test = TestJson(test, profileId) } });
                }
                case "POST test/start-test":
                {
                    var test = Find("tests", "test_id", Str(body, "test_id"));
                    if (test == null)
                    {
                        return Fail(404, "Test not found.");
                    }

                    var started = NewAttempt("test", profileId, Str(test, "chapter_id"));
                    started.TestId = Str(test, "test_id");
                    foreach (Dictionary<string, object> q in (object[])test["questions"])
                    {
                        started.Answers.Add(new Answer { Id = (_nextId++).ToString(Inv), Question = q, Correct = Str(q, "correct_option") });
                    }

                    return Ok(new { success = true, data = new { attempt_id = started.Id.ToString(Inv), questions = started.Answers.Select(a => TestQuestionJson(started, a, false)) } });
                }
                case "POST test/submit-individual-answer":
                {
                    var open = _attempts.Where(a => a.ProfileId == profileId && a.Kind == "test").SelectMany(a => a.Answers.Select(x => new { a, x }))
                        .FirstOrDefault(p => p.x.Id == Str(body, "response_id"));
                    if (open == null)
                    {
                        return Fail(404, "Response not found.");
                    }

                    if (open.a.Completed.HasValue)
                    {
                        return Fail(409, "This attempt is already finished.");
                    }

                    open.x.Selected = Str(body, "selected_option");
                    return Ok(new { success = true, message = "Answer saved." });
                }
                case "PUT test/attempt/update-status":
                    if (attempt == null || attempt.Kind != "test")
                    {
                        return Fail(404, "Attempt not found.");
                    }

                    Complete(attempt);
                    return Ok(new { success = true, message = "Test submitted." });
                case "POST test/attempt/details":
                    if (attempt == null || attempt.Kind != "test")
                    {
                        return Fail(404, "Attempt not found.");
                    }

                    return Ok(new
                    {
                        success = true,
                        data = new
                        {
                            attempt_id = attempt.Id.ToString(Inv),
                            total_correct = attempt.Correct.ToString(Inv),
                            total_questions = attempt.Answers.Count.ToString(Inv),
                            total_time = ((int)((attempt.Completed ?? DateTime.UtcNow) - attempt.Started).TotalSeconds).ToString(Inv),
                            total_attempts = _attempts.Count(a => a.ProfileId == profileId && a.TestId == attempt.TestId && a.Completed.HasValue).ToString(Inv),
                            questions = attempt.Answers.Select(a => TestQuestionJson(attempt, a, true))
                        }
                    });
                case "GET ai/get-ai-subject":
                    return Ok(new
                    {
                        success = true,
                        data = subjects.Where(s => Where("chapters", "subject_id", Str(s, "subject_id")).Any(c => Where("ai_questions", "chapter_id", Str(c, "chapter_id")).Count > 0))
                            .Select(s => new { subject_id = Str(s, "subject_id"), subject_name = Str(s, "subject_name"), subject_icon = Str(s, "image_url") })
                    });
                case "POST ai/get-ai-Chapters":
                    return Ok(new
                    {
                        success = true,
                        data = Where("chapters", "subject_id", Str(body, "subject_id")).Where(c => Where("ai_questions", "chapter_id", Str(c, "chapter_id")).Count > 0)
                            .Select(c => new { chapter_id = Str(c, "chapter_id"), chapter_name = Str(c, "chapter_name"), topic_count = Where("topics", "chapter_id", Str(c, "chapter_id")).Count })
                    });
                case "POST ai/start":
                {
                    if (!_subscriptions.Any(s => Str(s, "profile_id") == profileId && (DateTime)s["end"] >= DateTime.UtcNow.Date))
                    {
                        return Fail(403, "The AI quiz needs an active subscription.");
                    }

                    var pool = Where("ai_questions", "chapter_id", Str(body, "chapter_id")).OrderBy(q => _random.Next()).ToList();
                    if (pool.Count == 0)
                    {
                        return Fail(404, "No quiz questions for this chapter.");
                    }

                    var quiz = NewAttempt("quiz", profileId, Str(body, "chapter_id"));
                    var wanted = body.TryGetValue("numQuestions", out var n) ? Convert.ToInt32(n, Inv) : pool.Count;
                    quiz.Answers.AddRange(pool.Take(Math.Max(1, wanted)).Select(q => new Answer { Id = Str(q, "id"), Question = q, Correct = Str(q, "correct_answer") }));
                    return Ok(new
                    {
                        success = true,
                        message = "Quiz ready.",
                        attempt_id = quiz.Id,
                        data = quiz.Answers.Select(a => a.Question.Where(p => p.Key != "chapter_id").ToDictionary(p => p.Key, p => p.Value))
                    });
                }
                case "POST ai/submit":
                    if (attempt == null || attempt.Kind != "quiz")
                    {
                        return Fail(404, "Quiz attempt not found.");
                    }

                    if (attempt.Completed.HasValue)
                    {
                        return Fail(409, "This quiz is already submitted.");
                    }

                    foreach (Dictionary<string, object> given in body.TryGetValue("answers", out var list) && list is object[] items ? items : new object[0])
                    {
                        var answer = attempt.Answers.FirstOrDefault(a => a.Id == Str(given, "question_id"));
                        if (answer != null)
                        {
                            answer.Selected = Str(given, "selected_answer");
                        }
                    }

                    Complete(attempt);
                    return Ok(new { success = true, message = "Quiz submitted: " + attempt.Correct + " of " + attempt.Answers.Count + " correct." });
            }

            return Fail(404, "No such endpoint: " + method + " " + path);
        }

        private KeyValuePair<int, object> FieldInstall(string method, string[] seg, Dictionary<string, object> body)
        {
            if (method == "GET" && seg.Length == 2 && seg[1] == "packages")
            {
                return Ok(new { items = Table("packages") });
            }

            if (method == "POST" && seg.Length == 2 && seg[1] == "requests")
            {
                var packages = body.TryGetValue("requestedPackageIds", out var ids) && ids is object[] array ? array.Select(Convert.ToString).ToList() : new List<string>();
                if (string.IsNullOrWhiteSpace(Str(body, "schoolName")) || string.IsNullOrWhiteSpace(Str(body, "endUserMobileNumber")) || packages.Count == 0)
                {
                    return new KeyValuePair<int, object>(400, new { error = "schoolName, endUserMobileNumber and requestedPackageIds are required." });
                }

                var unknown = packages.FirstOrDefault(p => Find("packages", "packageId", p) == null);
                if (unknown != null)
                {
                    return new KeyValuePair<int, object>(400, new { error = "Unknown package " + unknown + "." });
                }

                body["requestCode"] = "FI-" + (_nextId++).ToString(Inv);
                body["createdAtUtc"] = DateTime.UtcNow.ToString("o", Inv);
                _installRequests.Add(body);
                Console.WriteLine("[install] request " + body["requestCode"] + " from " + Str(body, "schoolName") + " stored, pending back-office approval");
                return new KeyValuePair<int, object>(201, new { requestCode = body["requestCode"], status = "Pending" });
            }

            var stored = seg.Length == 4 && seg[1] == "requests" ? _installRequests.FirstOrDefault(r => Str(r, "requestCode") == seg[2]) : null;
            if (stored == null)
            {
                return new KeyValuePair<int, object>(404, new { error = "Unknown installation request." });
            }

            if (method == "GET" && seg[3] == "status")
            {
                return Ok(new { requestCode = seg[2], status = "Pending", decidedAtUtc = (string)null, decisionNote = (string)null });
            }

            // license, license-status, complete, lan-sharing, usage: nothing is ever approved here, so no licence exists.
            return new KeyValuePair<int, object>(403, new { error = "Request " + seg[2] + " has not been approved; no licence has been issued for it." });
        }

        private KeyValuePair<int, object> SendOtp(string mobile)
        {
            var otp = _random.Next(0, 1000000).ToString("D6", Inv);
            _otps[mobile] = new KeyValuePair<string, DateTime>(otp, DateTime.UtcNow.AddMinutes(5));
            Console.WriteLine("[sms] OTP for " + mobile + ": " + otp);
            return Ok(new { success = true, message = "OTP sent to " + mobile + "." });
        }

        private string CheckOtp(string mobile, string otp)
        {
            if (!_otps.TryGetValue(mobile, out var sent))
            {
                return "Invalid OTP. Please request a new one.";
            }

            if (sent.Value < DateTime.UtcNow)
            {
                _otps.Remove(mobile);
                return "OTP has expired. Please request a new one.";
            }

            return sent.Key == otp ? null : "Invalid OTP. Please try again.";
        }

        private KeyValuePair<int, object> SignUp(Dictionary<string, object> body, HttpListenerRequest request)
        {
            var mobile = Str(body, "mobile_number");
            if (!_verifiedSignups.Contains(mobile))
            {
                return Fail(403, "Verify the mobile number with an OTP first.");
            }

            var board = Find("boards", "board_name", Str(body, "board_name"));
            var medium = Where("mediums", "board_id", Str(board, "board_id")).FirstOrDefault(m => Str(m, "medium_name") == Str(body, "medium_name"));
            var standard = Where("standards", "medium_id", Str(medium, "medium_id")).FirstOrDefault(s => Str(s, "standard_name") == Str(body, "standard_name"));
            if (standard == null || string.IsNullOrWhiteSpace(Str(body, "full_name")))
            {
                return Fail(400, "Full name and a known board, medium and standard are required.");
            }

            var user = D("user_id", (_nextId++).ToString(Inv), "mobile_number", mobile, "display_name", Str(body, "full_name"), "created_at", DateTime.UtcNow.ToString("yyyy-MM-dd", Inv));
            var student = D("student_id", (_nextId++).ToString(Inv), "user_id", user["user_id"], "full_name", Str(body, "full_name"),
                "school_name", Str(body, "school_name"), "standard_id", Str(standard, "standard_id"), "city", Str(body, "city"));
            _tables["users"].Add(user);
            _tables["students"].Add(student);
            _verifiedSignups.Remove(mobile);
            return SignIn(user, student, request, "Registration successful.");
        }

        private KeyValuePair<int, object> SignIn(Dictionary<string, object> user, Dictionary<string, object> student, HttpListenerRequest request, string message)
        {
            var now = DateTime.UtcNow;
            var device = new Device
            {
                Id = _nextId++,
                Jti = Guid.NewGuid().ToString("N"),
                Token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"),
                UserId = Str(user, "user_id"),
                ProfileId = Str(student, "student_id"),
                Ip = request.RemoteEndPoint?.Address.ToString(),
                UserAgent = request.UserAgent ?? string.Empty,
                Created = now,
                LastActive = now,
                Expires = now.AddDays(30)
            };
            _devices.Add(device);
            return Ok(new { success = true, message, token = device.Token, data = SessionData(user, student) });
        }

        private static Dictionary<string, object> SessionData(Dictionary<string, object> user, Dictionary<string, object> student)
        {
            return D("user_id", Str(user, "user_id"), "profile_id", Str(student, "student_id"), "student_id", Str(student, "student_id"), "user_type_id", "1",
                "mobile_number", Str(user, "mobile_number"), "display_name", Str(student, "full_name"), "type", "student");
        }

        private Dictionary<string, object> Profile(Dictionary<string, object> student)
        {
            var standard = Find("standards", "standard_id", Str(student, "standard_id"));
            var medium = Find("mediums", "medium_id", Str(standard, "medium_id"));
            var board = Find("boards", "board_id", Str(medium, "board_id"));
            return D("profile_id", Str(student, "student_id"), "student_id", Str(student, "student_id"), "profile_name", Str(student, "full_name"),
                "full_name", Str(student, "full_name"), "school_name", Str(student, "school_name"), "city", Str(student, "city"),
                "board_id", Str(board, "board_id"), "board_name", Str(board, "board_name"), "medium_id", Str(medium, "medium_id"),
                "medium_name", Str(medium, "medium_name"), "standard_id", Str(standard, "standard_id"), "standard_name", Str(standard, "standard_name"));
        }

        private static object DeviceJson(Device d, string currentJti)
        {
            return new
            {
                id = d.Id,
                jti = d.Jti,
                device_type = "desktop",
                device_label = string.IsNullOrWhiteSpace(d.UserAgent) ? "QuameTec desktop" : d.UserAgent,
                ip = d.Ip,
                user_agent = d.UserAgent,
                last_active_at = d.LastActive.ToString("o", Inv),
                expires_at = d.Expires.ToString("o", Inv),
                created_at = d.Created.ToString("o", Inv),
                is_current = d.Jti == currentJti
            };
        }

        private Dictionary<string, object> ChapterJson(Dictionary<string, object> chapter)
        {
            var topics = Where("topics", "chapter_id", Str(chapter, "chapter_id"));
            return D("chapter_id", Str(chapter, "chapter_id"), "chapter_name", Str(chapter, "chapter_name"),
                "subject_name", Str(Find("subjects", "subject_id", Str(chapter, "subject_id")), "subject_name"),
                "total_topics", topics.Count(t => Str(t, "type") != "ex").ToString(Inv),
                "total_exercises", topics.Count(t => Str(t, "type") == "ex").ToString(Inv),
                "total_tests", Where("tests", "chapter_id", Str(chapter, "chapter_id")).Count.ToString(Inv));
        }

        private object TestJson(Dictionary<string, object> test, string profileId)
        {
            var questions = ((object[])test["questions"]).Length.ToString(Inv);
            return new
            {
                test_id = Str(test, "test_id"),
                test_name = Str(test, "test_name"),
                description = Str(test, "description"),
                instruction = Str(test, "instruction"),
                duration = Str(test, "duration"),
                total_marks = questions,
                total_questions = questions,
                total_attempts = _attempts.Count(a => a.ProfileId == profileId && a.TestId == Str(test, "test_id") && a.Completed.HasValue).ToString(Inv),
                negative_marks = Str(test, "negative_marks")
            };
        }

        private static Dictionary<string, object> TestQuestionJson(Attempt attempt, Answer answer, bool withAnswer)
        {
            var json = D("test_response_id", answer.Id, "attempt_id", attempt.Id.ToString(Inv));
            foreach (var key in new[] { "question_id", "question_text", "option_a", "option_b", "option_c", "option_d", "correct_option" })
            {
                json[key] = Str(answer.Question, key);
            }

            if (withAnswer)
            {
                json["selected_option"] = answer.Selected ?? string.Empty;
                json["is_correct"] = answer.IsCorrect ? "1" : "0";
            }

            return json;
        }

        private Attempt NewAttempt(string kind, string profileId, string chapterId)
        {
            var attempt = new Attempt
            {
                Id = _nextId++,
                Kind = kind,
                ProfileId = profileId,
                ChapterId = chapterId,
                SubjectId = Str(Find("chapters", "chapter_id", chapterId), "subject_id"),
                Started = DateTime.UtcNow
            };
            _attempts.Add(attempt);
            return attempt;
        }

        private void Complete(Attempt attempt)
        {
            if (!attempt.Completed.HasValue)
            {
                attempt.Completed = DateTime.UtcNow;
                _activity.Add(new KeyValuePair<string, DateTime>(attempt.ProfileId, attempt.Completed.Value));
            }
        }

        private bool IsCompleted(string profileId, string topicId)
        {
            return _completedTopics.TryGetValue(profileId + ":" + topicId, out var completed) && completed;
        }

        private List<Dictionary<string, object>> Table(string name)
        {
            return _tables[name];
        }

        private Dictionary<string, object> Find(string table, string key, string value)
        {
            return _tables[table].FirstOrDefault(row => Str(row, key) == value);
        }

        private List<Dictionary<string, object>> Where(string table, string key, string value)
        {
            return _tables[table].Where(row => Str(row, key) == value).ToList();
        }

        // The client reads an item's id from the first of id, board_id, medium_id, ... so a row answers its own id as "id".
        private static Dictionary<string, object> WithId(Dictionary<string, object> row, string key)
        {
            return new Dictionary<string, object>(row) { ["id"] = row[key] };
        }

        private static string Str(Dictionary<string, object> row, string key)
        {
            return row != null && row.TryGetValue(key, out var value) && value != null ? Convert.ToString(value, Inv) : string.Empty;
        }

        private static Dictionary<string, object> D(params object[] pairs)
        {
            var result = new Dictionary<string, object>();
            for (var i = 0; i < pairs.Length; i += 2)
            {
                result[(string)pairs[i]] = pairs[i + 1];
            }

            return result;
        }

        private static KeyValuePair<int, object> Ok(object body)
        {
            return new KeyValuePair<int, object>(200, body);
        }

        private static KeyValuePair<int, object> Fail(int status, string message)
        {
            return new KeyValuePair<int, object>(status, new { success = false, message });
        }

        private sealed class Device
        {
            public long Id;
            public string Jti, Token, UserId, ProfileId, Ip, UserAgent;
            public DateTime Created, LastActive, Expires;
        }

        private sealed class Attempt
        {
            public int Id;
            public string Kind, ProfileId, TestId, ChapterId, SubjectId;
            public DateTime Started;
            public DateTime? Completed;
            public readonly List<Answer> Answers = new List<Answer>();

            public int Correct => Answers.Count(a => a.IsCorrect);

            public double Percent => Answers.Count == 0 ? 0 : Correct * 100.0 / Answers.Count;
        }

        private sealed class Answer
        {
            public string Id, Selected, Correct;
            public Dictionary<string, object> Question;

            public bool IsCorrect => !string.IsNullOrWhiteSpace(Selected) && string.Equals(Selected.Trim(), Correct, StringComparison.OrdinalIgnoreCase);
        }
    }
}
