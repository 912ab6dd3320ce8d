/*
 * Exercises each online API client against an ApiServer that every test instance starts on its own
 * free loopback port. Because xUnit builds a new instance per test, devices, bookmarks, view
 * counts and submissions start empty in each test. SignInAsync runs the OTP login and saves the
 * result to a FileUserSessionStore that the clients share. Calls that need a token then succeed,
 * while tests that skip sign-in see 401 handling. The file ends with two checks outside the API
 * server: field-install requests through their own HttpClient, and the managed TLS handler's
 * timeout.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using QuameTec.Application.Configuration;
using QuameTec.Application.DTOs;
using QuameTec.Application.Services;
using QuameTec.Infrastructure.Api;
using QuameTec.Infrastructure.Session;
using QuameTec.Stubs;
using Xunit;

namespace QuameTec.Tests
{
    /// <summary>
    /// The online jobs through the program's own API clients, built as ServiceRegistry builds them, against the
    /// stand-in (stubs/ApiServer) started in this process on a free 127.0.0.1 port.
    /// </summary>
    public sealed class OnlineApiTests : IDisposable
    {
        private const string Mobile = "9876543210";   // the student in stubs/ApiServer/seed.json
        private readonly ApiServer _server;
        /// <summary>
        /// Holds only session.json; Dispose deletes the whole folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "qt-online-" + Guid.NewGuid().ToString("N"));
        private readonly HttpClient _http;
        /// <summary>
        /// A second client without a BaseAddress, because FieldInstallApiClient receives the server
        /// URL as an argument.
        /// </summary>
        private readonly HttpClient _fieldInstallHttp;
        private readonly FileUserSessionStore _sessions;
        private readonly AuthApiClient _auth;
        private readonly DashboardApiClient _dashboard;
        private readonly ContentApiClient _content;
        private readonly AiQuizApiClient _aiQuiz;
        private readonly ExamPaperApiClient _papers;
        private readonly ChapterTestApiClient _tests;

        public OnlineApiTests()
        {
            // Must run first: the configuration below needs the server's BaseUrl.
            _server = StartServer();

            var config = new ApiConfiguration
            {
                ApiBaseUrl = _server.BaseUrl,
                LocalProxyBaseUrl = "http://127.0.0.1:4587/api/",
                SessionFilePath = @"App_Data\session.json",
                LegacyChaptersEndpoint = "app_api.php/chapters",
                TimeoutSeconds = 30
            };
            // Every endpoint string passed to the clients below is relative to this BaseAddress,
            // which comes from config.ActiveBaseUrl.
            _http = new HttpClient(new HttpClientHandler { CheckCertificateRevocationList = false }) { BaseAddress = new Uri(config.ActiveBaseUrl, UriKind.Absolute), Timeout = config.Timeout };
            // Every client except AuthApiClient reads its token from this store. Without a Save,
            // calls go out unauthenticated, as the 401 test relies on.
            _sessions = new FileUserSessionStore(Path.Combine(_folder, "session.json"));
            // All arguments are strings, so a swapped pair still compiles but calls the wrong
            // endpoint; the order must follow the constructor.
            _auth = new AuthApiClient(_http, "auth/login", "auth/login/verify-otp", "auth/phone/send-otp", "auth/phone/verify-otp", "student/upstudents",
                "auth/user-types", "auth/getallboards", "auth/getmediums", "auth/getstandards", "devices");
            _dashboard = new DashboardApiClient(_http, _sessions, "student/profile", "student/list", "student/student-stats-dashboard", "student/completed-count",
                "progress/subject-video-progress", "reports/monthly-grades", "payment/subscription", "ai/class-change/request", "student/create-session",
                "general/faqs", "student/free-trial-days", "progress/monthly-activity");
            _content = new ContentApiClient(_http, _sessions, "student/subjects", "student/chapters", config.LegacyChaptersEndpoint, "student/getlesson",
                "student/progress/update", "student/bookmark");
            _aiQuiz = new AiQuizApiClient(_http, _sessions, "ai/get-ai-subject", "ai/get-ai-Chapters", "ai/get-ai-Topics", "ai/start", "ai/submit");
            _papers = new ExamPaperApiClient(_http, _sessions, "exampaper/exam-papers", "exampaper/updateViewCount");
            _tests = new ChapterTestApiClient(_http, _sessions, "student/tests/by-chapter", "test/test-details", "test/start-test",
                "test/submit-individual-answer", "test/attempt/update-status", "test/attempt/details");
            _fieldInstallHttp = new HttpClient(new HttpClientHandler { CheckCertificateRevocationList = false }) { Timeout = TimeSpan.FromSeconds(30) };
        }

        /// <summary>The stand-in on a free 127.0.0.1 port.</summary>
        internal static ApiServer StartServer()
        {
            // Port 0 makes the OS pick a free port. The probe is stopped before ApiServer binds
            // that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new ApiServer(port);
            server.Start();
            return server;
        }

        /// <summary>
        /// Clients are disposed before the server they talk to, and the session folder last.
        /// </summary>
        public void Dispose()
        {
            _http.Dispose();
            _fieldInstallHttp.Dispose();
            _server.Dispose();
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        /// <summary>What SubmitLoginAsync, SubmitLoginOtpAsync and CompleteSuccessfulLoginAsync do, with the OTP the SMS would carry.</summary>
        private async Task<AuthResultDto> SignInAsync()
        {
            // OtpFor reads the code the server issued for this number, standing in for the SMS.
            Assert.True((await _auth.SendLoginOtpAsync(new LoginOtpRequestDto { MobileNumber = Mobile })).IsSuccess);
            var result = await _auth.VerifyLoginOtpAsync(new VerifyOtpRequestDto { MobileNumber = Mobile, Otp = _server.OtpFor(Mobile) });
            Assert.True(result.IsSuccess, result.Message);
            // The session is saved with a server time sample, as the application's login does.
            _sessions.Save(result, await _dashboard.SampleServerTimeAsync());
            return result;
        }

        [Fact]
        public async Task SignInWithOtpStoresASessionTheServerAccepts()
        {
            Assert.True((await _auth.SendLoginOtpAsync(new LoginOtpRequestDto { MobileNumber = Mobile })).IsSuccess);
            // Chooses a code that cannot be the issued one: 111111 if the real OTP is 000000,
            // otherwise 000000.
            var wrong = await _auth.VerifyLoginOtpAsync(new VerifyOtpRequestDto { MobileNumber = Mobile, Otp = _server.OtpFor(Mobile) == "000000" ? "111111" : "000000" });
            Assert.False(wrong.IsSuccess);
            Assert.Contains("Invalid OTP", wrong.Message);
            // A number the server does not know is refused at the send step.
            Assert.False((await _auth.SendLoginOtpAsync(new LoginOtpRequestDto { MobileNumber = "9000000001" })).IsSuccess);

            var session = await SignInAsync();
            Assert.False(string.IsNullOrWhiteSpace(session.AccessToken));
            Assert.Equal(Mobile, session.Session.MobileNumber);
            var serverTime = await _dashboard.SampleServerTimeAsync();
            // The sampled server time must lie within five minutes of the local UTC clock.
            Assert.True(Math.Abs((DateTime.UtcNow - serverTime.Value).TotalMinutes) < 5);
            Assert.Equal("Asha Patil", (await _dashboard.GetStudentProfileAsync()).FullName);
        }

        [Fact]
        public async Task DeviceLimitListsTheDevicesAndOneCanBeRemoved()
        {
            // Two successful sign-ins register two devices, so the third verify is refused with
            // the code and device list checked below.
            await SignInAsync();
            await SignInAsync();
            Assert.True((await _auth.SendLoginOtpAsync(new LoginOtpRequestDto { MobileNumber = Mobile })).IsSuccess);
            var limited = await _auth.VerifyLoginOtpAsync(new VerifyOtpRequestDto { MobileNumber = Mobile, Otp = _server.OtpFor(Mobile) });
            Assert.False(limited.IsSuccess);
            Assert.Equal("DEVICE_LIMIT_REACHED", limited.Code);
            Assert.Equal(2, limited.Devices.Length);

            // A device is removed by its Jti from the list returned with the refusal.
            Assert.True((await _auth.RemoveDeviceAsync(limited.Devices[0].Jti)).IsSuccess);
        }

        [Fact]
        public async Task SignUpCreatesTheStudentInTheChosenClass()
        {
            // Lookups chain by id: the board id selects mediums, and the medium id selects
            // standards.
            var board = (await _auth.GetBoardsAsync()).Single(b => b.Name == "Maharashtra State Board");
            var medium = (await _auth.GetMediumsAsync(new LookupRequestDto { BoardId = board.Id })).Single(m => m.Name == "Marathi");
            var tenth = Assert.Single(await _auth.GetStandardsAsync(new LookupRequestDto { MediumId = medium.Id }));
            Assert.Equal("10th", tenth.Name);
            Assert.Equal("Student", (await _auth.GetUserTypesAsync()).Single().Name);

            const string mobile = "9123456780";
            Assert.True((await _auth.SendSignupOtpAsync(new SignupOtpRequestDto { MobileNumber = mobile, TypeId = 1 })).IsSuccess);
            Assert.True((await _auth.VerifySignupOtpAsync(new VerifyOtpRequestDto { MobileNumber = mobile, Otp = _server.OtpFor(mobile) })).IsSuccess);
            var result = await _auth.CompleteSignupAsync(new SignupProfileRequestDto
            {
                FullName = "Ravi Kale", SchoolName = "New English School", BoardName = board.Name, MediumName = medium.Name,
                StandardName = tenth.Name, City = "Satara", MobileNumber = mobile
            });
            Assert.True(result.IsSuccess, result.Message);
            // No server time is sampled here, unlike SignInAsync.
            _sessions.Save(result, null);

            var profile = await _dashboard.GetStudentProfileAsync();
            Assert.Equal("Ravi Kale", profile.FullName);
            // The new profile carries the medium and standard ids resolved above.
            Assert.Equal((medium.Id, tenth.Id, "10th"), (profile.MediumId, profile.StandardId, profile.StandardName));
        }

        [Fact]
        public async Task DashboardFiguresFollowTheStudentsProgress()
        {
            await SignInAsync();
            // IsCompleted = 1 marks the topic done. Each dashboard figure below should then count
            // exactly that one topic.
            Assert.True(await _content.UpdateVideoProgressAsync(new VideoProgressUpdateRequestDto { TopicId = "1", IsCompleted = 1, LastPositionSeconds = 300 }));

            Assert.Equal("1", (await _dashboard.GetStudentStatsAsync()).TotalTopicsCompleted);
            Assert.Equal("1", (await _dashboard.GetCompletedCountsAsync()).Single(c => c.SubjectName == "Mathematics").CompletedCount);
            Assert.Equal("1", (await _dashboard.GetSubjectGradesAsync()).Single(g => g.SubjectName == "Mathematics").CompletedCount);
            // Study days are asked for the current UTC month, the month in which the progress was
            // just recorded.
            Assert.Equal("1", (await _dashboard.GetMonthlyActivityAsync(DateTime.UtcNow.Year, DateTime.UtcNow.Month)).StudyDays);
        }

        [Fact]
        public async Task ChaptersAndLessonsCarryCountsAndStoredProgress()
        {
            await SignInAsync();
            Assert.Equal(new[] { "Mathematics", "Science" }, (await _content.GetSubjectsAsync()).Select(s => s.SubjectName));
            var chapters = await _content.GetChaptersAsync("1");
            Assert.Equal(2, chapters.Chapters.Count);
            Assert.Equal((4, 1, 1), (chapters.TotalLessons, chapters.TotalExercises, chapters.TotalTests));

            // Progress without IsCompleted stores only a position. The lesson list then reports it
            // back as the strings "42" and "false".
            Assert.True(await _content.UpdateVideoProgressAsync(new VideoProgressUpdateRequestDto { TopicId = "2", LastPositionSeconds = 42 }));
            var lessons = await _content.GetContentAsync("1");
            Assert.Equal(new[] { "video", "video", "ex" }, lessons.Select(l => l.Type));
            Assert.Equal(("42", "false"), (lessons[1].LastPositionSeconds, lessons[1].IsCompleted));
            Assert.StartsWith(_server.BaseUrl, lessons[0].VideoUrl);
        }

        [Fact]
        public async Task BookmarksAreAddedListedAndRemoved()
        {
            await SignInAsync();
            var bookmarks = new BookmarkApiClient(_http, _sessions, "student/bookmarks");
            Assert.True(await _content.AddBookmarkAsync("3"));
            var saved = (await bookmarks.GetBookmarksAsync()).Single();
            Assert.Equal(("3", "Gravitation", "Science"), (saved.ChapterId, saved.ChapterName, saved.SubjectName));

            Assert.True(await _content.RemoveBookmarkAsync("3"));
            Assert.Empty(await bookmarks.GetBookmarksAsync());
            // Removing a bookmark that is already gone returns false.
            Assert.False(await _content.RemoveBookmarkAsync("3"));
        }

        [Fact]
        public async Task ChapterTestResultCarriesTheSubmittedAnswers()
        {
            await SignInAsync();
            var test = (await _tests.GetTestsByChapterAsync("1")).Single();
            Assert.Equal("3", (await _tests.GetTestDetailsAsync(test.TestId)).TotalQuestions);

            var started = await _tests.StartTestAsync(int.Parse(test.TestId));
            Assert.Equal(3, started.Questions.Count);
            // One answer is correct, one is "A", and the third is left unanswered, which the
            // result reports as an empty string.
            Assert.True(await _tests.SubmitAnswerAsync(started.Questions[0].TestResponseId, started.Questions[0].CorrectOption));
            Assert.True(await _tests.SubmitAnswerAsync(started.Questions[1].TestResponseId, "A"));
            Assert.True(await _tests.CompleteTestAsync(int.Parse(started.AttemptId)));

            var result = await _tests.GetTestResultAsync(int.Parse(started.AttemptId), int.Parse(test.TestId));
            Assert.Equal(new[] { started.Questions[0].CorrectOption, "A", "" }, result.Questions.Select(q => q.SelectedOption));
            // Once the attempt is completed, further answers are refused.
            Assert.False(await _tests.SubmitAnswerAsync(started.Questions[2].TestResponseId, "A"));
        }

        [Fact]
        public async Task AiQuizNeedsASubscriptionAndRecordsTheSubmittedQuiz()
        {
            var session = await SignInAsync();
            // Without a recorded subscription, starting a quiz fails.
            var refused = await _aiQuiz.StartQuizAsync(new AiQuizStartRequestDto { SubjectId = 1, ChapterId = 1, NumQuestions = 10 });
            Assert.False(refused.IsSuccess);

            _server.SetSubscription(session.Session.ProfileId, "2", 365);
            Assert.Equal(new[] { "Mathematics", "Science" }, (await _aiQuiz.GetAiSubjectsAsync()).Select(s => s.SubjectName));
            var chapter = (await _aiQuiz.GetAiChaptersAsync(1)).Single();
            var quiz = await _aiQuiz.StartQuizAsync(new AiQuizStartRequestDto { SubjectId = 1, ChapterId = int.Parse(chapter.ChapterId), ChapterName = chapter.ChapterName, NumQuestions = 10 });
            Assert.True(quiz.IsSuccess, quiz.Message);
            Assert.Equal(3, quiz.Data.Count);
            Assert.Contains(quiz.Data, q => q.QuestionType == "MATCHTHEPAIRS" && q.ColumnA.Count == 2);

            var submitted = await _aiQuiz.SubmitQuizAsync(new AiQuizSubmitRequestDto
            {
                AttemptId = quiz.AttemptId,
                Answers = quiz.Data.Where(q => q.QuestionType == "MCQ").Select(q => new AiQuizAnswerDto { QuestionId = int.Parse(q.QuestionId), SelectedAnswer = q.CorrectAnswer }).ToList()
            });
            Assert.True(submitted.Success, submitted.Message);
        }

        [Fact]
        public async Task ExamPapersCountTheirViews()
        {
            await SignInAsync();
            var papers = await _papers.GetExamPapersAsync();
            Assert.Equal(new[] { "Mathematics", "Science" }, papers.Select(p => p.SubjectName));
            Assert.True(await _papers.UpdateViewCountAsync(papers[0].PaperId));
            // The count goes from zero to one, because each test has a fresh server.
            Assert.Equal("1", (await _papers.GetExamPapersAsync())[0].ViewCount);
            Assert.StartsWith(_server.BaseUrl, papers[0].QuestionPdfUrl);
        }

        [Fact]
        public async Task RelearnListsTheSubjectsWithMistakes()
        {
            await SignInAsync();
            var relearn = new RelearnApiClient(_http, _sessions, "relearn/subject-mistakes");
            // No test has been taken yet, so nothing is listed.
            Assert.Empty(await relearn.GetSubjectMistakesAsync());

            // Only the first question is answered before completing. The subject with mistakes is
            // then Science.
            var started = await _tests.StartTestAsync(2);
            Assert.True(await _tests.SubmitAnswerAsync(started.Questions[0].TestResponseId, started.Questions[0].CorrectOption));
            Assert.True(await _tests.CompleteTestAsync(int.Parse(started.AttemptId)));
            Assert.Equal("Science", (await relearn.GetSubjectMistakesAsync()).Single().SubjectName);
        }

        [Fact]
        public async Task PlansFaqsAndSettingsComeFromTheServer()
        {
            // Business settings and FAQs are fetched before any sign-in, so they need no token.
            Assert.Equal("0", (await new GeneralApiClient(_http, "general/business-settings").GetBusinessSettingsAsync()).MaintenanceMode);
            Assert.Equal(3, (await _dashboard.GetFaqsAsync()).Count);

            await SignInAsync();
            var plans = await new SubscriptionPlansApiClient(_http, _sessions, "student/subscription/plans").GetPlansAsync();
            Assert.Equal("Yearly", plans.Single(p => p.IsPopular == "1").PlanName);
        }

        [Fact]
        public async Task LibraryHouseFetchesTheBooksOfEachSubject()
        {
            await SignInAsync();
            var library = new LibraryApiClient(_http, _sessions, "library/books");
            // Books are fetched for all subjects at once. Task.WhenAll keeps the input order, so
            // the flattened list follows subject order.
            var books = (await Task.WhenAll((await _content.GetSubjectsAsync()).Select(s => library.GetLibraryBooksAsync(s.SubjectId)))).SelectMany(b => b).ToList();
            Assert.Equal(new[] { "Mathematics Part I", "Science and Technology Part 1" }, books.Select(b => b.EbookName));
            Assert.StartsWith(_server.BaseUrl, books[0].EbookUrl);
        }

        [Fact]
        public async Task CounsellingRequestReachesTheServer()
        {
            await SignInAsync();
            Assert.True(await _dashboard.SubmitCounsellingAsync(new CounsellingRequestDto { Name = "Asha Patil", Mobile = Mobile, Message = "Which stream after 10th?" }));
            // SubmissionsTo returns the form fields the server received on that path.
            var sent = Assert.Single(_server.SubmissionsTo("counselling/submit"));
            Assert.Equal(("Asha Patil", Mobile, "Which stream after 10th?"), (sent["name"], sent["mobile"], sent["message"]));
        }

        [Fact]
        public async Task SwitchingProfileMovesTheSessionToTheChosenStudent()
        {
            await SignInAsync();
            var profiles = await _dashboard.GetProfilesAsync();
            Assert.Equal(new[] { "1", "0" }, profiles.Select(p => p.IsActive));
            var switched = await _dashboard.SwitchProfileAsync(profiles[1].ProfileId);
            Assert.True(switched.IsSuccess, switched.Message);
            // Saving the switch result moves the stored session, and with it later calls, to the
            // chosen profile.
            _sessions.Save(switched);

            var profile = await _dashboard.GetStudentProfileAsync();
            Assert.Equal((profiles[1].ProfileId, "Neha Patil", "9th"), (_sessions.Load().Session.ProfileId, profile.FullName, profile.StandardName));
        }

        [Fact]
        public async Task ClassChangeListsTheMediumsClassesAndRequestsTheOnePicked()
        {
            await SignInAsync();
            var profile = await _dashboard.GetStudentProfileAsync();
            var classes = await _auth.GetStandardsAsync(new LookupRequestDto { MediumId = profile.MediumId });
            Assert.Equal(new[] { ("9th", "1"), ("10th", "2") }, classes.Select(c => (c.Name, c.Id)));
            Assert.True(await _dashboard.SubmitClassChangeAsync(classes[0].Id, null));
            // The server received the id of the first class listed.
            Assert.Equal("1", Assert.Single(_server.SubmissionsTo("ai/class-change/request"))["standard_id"]);
        }

        [Fact]
        public async Task WithoutATokenTheServerAnswers401AndTheClientsReportIt()
        {
            // There is no sign-in here, so each call goes out without a token.
            var raised = 0;
            EventHandler onUnauthorized = (s, e) => raised++;
            // The event is static, so the handler is removed in finally to keep it from counting
            // calls in other tests.
            ApiEvents.UnauthorizedResponseReceived += onUnauthorized;
            try
            {
                Assert.Null(await _dashboard.GetStudentProfileAsync());
                Assert.Empty(await _content.GetSubjectsAsync());
                // One event per unauthorized call: the profile call yields null, the subject call
                // an empty list.
                Assert.Equal(2, raised);
                // With an explicit bad token, the Try variant reports Unauthorized instead of only
                // returning null.
                Assert.True((await _dashboard.TryGetStudentProfileAsync("not-a-token")).Unauthorized);
            }
            finally
            {
                ApiEvents.UnauthorizedResponseReceived -= onUnauthorized;
            }
        }

        [Fact]
        public async Task SubscriptionIsRefusedUntilOneIsRecordedForTheStudent()
        {
            var session = await SignInAsync();
            var access = new SubscriptionAccessService();
            // Before SetSubscription, the server has no subscription for this profile.
            Assert.Null(await _dashboard.GetSubscriptionAsync(session.Session.ProfileId));

            _server.SetSubscription(session.Session.ProfileId, "1", 90);
            var subscription = await _dashboard.GetSubscriptionAsync(session.Session.ProfileId);
            Assert.Equal(("Quarterly", "90"), (subscription.PlanName, subscription.RemainingDays));
            Assert.True(access.ResolvePremiumAccess(subscription));
        }

        [Fact]
        public async Task FieldInstallRequestIsStoredButNeverApprovedOrLicensed()
        {
            var fieldInstall = new FieldInstallApiClient(_fieldInstallHttp, _server.BaseUrl, string.Empty);
            var packages = await fieldInstall.ListPackagesAsync();
            Assert.True(packages.IsSuccess, packages.ErrorMessage);
            Assert.Equal(2, packages.Items.Length);

            var submitted = await fieldInstall.SubmitRequestAsync(new SubmitInstallationRequestDto
            {
                SchoolName = "Sharada Vidyalaya", TechnicianUserId = "9811111111", EndUserMobileNumber = Mobile, EndUserFirstName = "Asha",
                EndUserSurname = "Patil", DeploymentType = "Standalone", AppVersion = "1.0.0",
                RequestedPackageIds = new[] { packages.Items[0].PackageId }, MacAddresses = new[] { "0A:1B:2C:3D:4E:5F" }
            });
            Assert.True(submitted.IsSuccess, submitted.ErrorMessage);
            // A new request stays Pending because the server never approves it.
            Assert.Equal("Pending", (await fieldInstall.GetStatusAsync(submitted.RequestCode)).Status);

            // While the request is pending, both fetching a license and reporting completion fail.
            Assert.False((await fieldInstall.FetchLicenseAsync(submitted.RequestCode)).IsSuccess);
            Assert.False((await fieldInstall.ReportInstallationCompleteAsync(submitted.RequestCode, "1.0.0")).IsSuccess);
        }

        /// <summary>The managed TLS bridge (UseManagedTlsBridge) against a server that takes the connection and never answers.</summary>
        [Fact]
        public async Task ManagedTlsBridgeEndsAStalledCallAtTheClientTimeout()
        {
            // The listener is started but never accepts, so the TLS handshake gets no reply.
            var stalled = new TcpListener(IPAddress.Loopback, 0);
            stalled.Start();
            try
            {
                using (var http = new HttpClient(new QuameTec.Infrastructure.Network.ManagedTlsHttpHandler()) { Timeout = TimeSpan.FromSeconds(1) })
                {
                    var call = http.GetAsync("https://127.0.0.1:" + ((IPEndPoint)stalled.LocalEndpoint).Port + "/");
                    // The call must finish before the 20-second delay, showing the handler honours
                    // the one-second client timeout instead of hanging.
                    Assert.Same(call, await Task.WhenAny(call, Task.Delay(TimeSpan.FromSeconds(20))));
                    // Any exception type is accepted; only that the call fails is checked.
                    await Assert.ThrowsAnyAsync<Exception>(() => call);
                }
            }
            finally
            {
                // Stops the listener even when an assert fails, freeing the port.
                stalled.Stop();
            }
        }
    }
}
