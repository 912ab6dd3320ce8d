/*
 * Collects the backend's relative endpoint paths as string constants, grouped into nested static
 * classes by app feature. The groups follow features rather than URL prefixes, so one group can
 * mix prefixes such as auth/ and student/. No path has a leading slash. Resolved against a base
 * URL ending in '/', like both ApiConfiguration defaults, a path is appended after the base's own
 * path, whereas a leading slash would drop that path.
 */
namespace QuameTec.Application.Configuration
{
    public static class ApiEndpointCatalog
    {
        /// <summary>
        /// The one absolute base here, on a host separate from the API defaults, so it is not
        /// resolved against ActiveBaseUrl the way the relative paths are.
        /// </summary>
        public const string SubjectIconBase = "https://content.studyapp.example/app/";

        /// <summary>
        /// AI quiz flow: subjects, then chapters of a subject, then topics of a chapter, then
        /// starting and submitting a quiz.
        /// </summary>
        public static class AiQuiz
        {
            public const string Subjects = "ai/get-ai-subject";
            /// <summary>
            /// The capitalised segments are part of the path as written; URL paths are
            /// case-sensitive by standard, so changing their case can change the route.
            /// </summary>
            public const string Chapters = "ai/get-ai-Chapters";
            public const string Topics = "ai/get-ai-Topics";
            public const string Start = "ai/start";
            public const string Submit = "ai/submit";
        }

        /// <summary>
        /// Login and signup each pair a send-OTP path with a verify path; CompleteSignup sits under
        /// student/ rather than auth/.
        /// </summary>
        public static class Auth
        {
            public const string UserTypes = "auth/user-types";
            public const string SendOtp = "auth/phone/send-otp";
            public const string VerifyOtp = "auth/phone/verify-otp";
            public const string LoginSendOtp = "auth/login";
            public const string LoginVerifyOtp = "auth/login/verify-otp";
            public const string CompleteSignup = "student/upstudents";
        }

        /// <summary>
        /// Chapter test lifecycle: list tests for a chapter, read details, start an attempt, submit
        /// answers one at a time, mark the attempt complete, then read its result.
        /// </summary>
        public static class ChapterTest
        {
            public const string TestsByChapter = "student/tests/by-chapter";
            public const string TestDetails = "test/test-details";
            public const string StartTest = "test/start-test";
            public const string SubmitAnswer = "test/submit-individual-answer";
            public const string CompleteTest = "test/attempt/update-status";
            public const string TestResult = "test/attempt/details";
        }

        public static class Content
        {
            public const string Subjects = "student/subjects";
            public const string Chapters = "student/chapters";
            public const string Lessons = "student/getlesson";
            public const string ProgressUpdate = "student/progress/update";
            public const string Bookmark = "student/bookmark";
        }

        /// <summary>
        /// Boards, mediums and standards live under auth/ although they are grouped here with the
        /// dashboard reads.
        /// </summary>
        public static class Dashboard
        {
            public const string Boards = "auth/getallboards";
            public const string Mediums = "auth/getmediums";
            public const string Standards = "auth/getstandards";
            public const string StudentProfile = "student/profile";
            public const string StudentStats = "student/student-stats-dashboard";
            public const string CompletedCount = "student/completed-count";
            public const string FreeTrialDays = "student/free-trial-days";
            public const string Faqs = "general/faqs";
            public const string SubmitCounselling = "counselling/submit";
        }

        /// <summary>
        /// A bare resource segment with no action suffix.
        /// </summary>
        public static class Devices
        {
            public const string Base = "devices";
        }

        public static class ExamPapers
        {
            public const string Papers = "exampaper/exam-papers";
            public const string UpdateViewCount = "exampaper/updateViewCount";
            public const string Subjects = "exampaper/unique-subjects-exampaper";
            public const string Chapters = "exampaper/chapters-by-subject";
        }

        public static class Intro
        {
            public const string Slider = "auth/intro-slider";
            public const string BusinessSettings = "general/business-settings";
        }

        public static class LanSharing
        {
            public const string ParentHeartbeat = "lan/parent-heartbeat";
            public const string ChildTokenRefresh = "lan/child-token-refresh";
        }

        public static class Library
        {
            public const string Books = "library/books";
        }

        /// <summary>
        /// Class-change requests go under ai/ and chapter preferences under relearn/, not under
        /// student/.
        /// </summary>
        public static class Profile
        {
            public const string List = "student/list";
            public const string Bookmarks = "student/bookmarks";
            public const string SubscriptionData = "payment/subscription";
            public const string CreateProfile = "student/create/newprofile";
            public const string ClassChangeRequest = "ai/class-change/request";
            public const string SwitchProfile = "student/create-session";
            public const string ChapterPreference = "relearn/add-preference";
        }

        /// <summary>
        /// Same shape as ExamPapers: subject list, chapters by subject, items by chapter, and a
        /// view-count update.
        /// </summary>
        public static class RecordedSessions
        {
            public const string Subjects = "sessions/subject-list";
            public const string Chapters = "sessions/chapters-by-subject";
            public const string Videos = "sessions/get-sessions-by-chapter";
            public const string UpdateViewCount = "sessions/update-session-view-count";
        }

        public static class Relearn
        {
            public const string SubjectMistakes = "relearn/subject-mistakes";
            public const string MistakeQuestions = "relearn/getMistakeQuestionsBySubject";
        }

        public static class Reports
        {
            public const string MonthlyGrades = "reports/monthly-grades";
            public const string VideoProgress = "progress/subject-video-progress";
            public const string MonthlyActivity = "progress/monthly-activity";
        }

        /// <summary>
        /// Payment initiation and status sit under payment/, while plans and the
        /// subscription-details path behind DownloadInvoice sit under student/.
        /// </summary>
        public static class Subscription
        {
            public const string Plans = "student/subscription/plans";
            public const string InitiatePayment = "payment/payment/initiate";
            public const string PaymentStatus = "payment/payment-status";
            public const string DownloadInvoice = "student/get-subscription-details";
        }
    }
}
