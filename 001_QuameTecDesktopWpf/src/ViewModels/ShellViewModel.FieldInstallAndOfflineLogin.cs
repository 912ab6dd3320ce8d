/*
 * Prepares the shell's state before and around login: placeholder dashboard content, the install
 * package picker, the field-install request and license flow, and the decision on how an offline
 * launch reaches the library. The install path runs in order. LoadPackageCatalogAsync fills
 * AvailablePackages and PackageGroups. SubmitInstallationRequestAsync sends the chosen package ids
 * and stores InstallRequestCode, which CheckInstallationRequestStatusAsync and
 * FetchInstallationLicenseAsync then reuse. ConfirmFieldInstallToken turns the verified pending
 * token into the active one and moves to technician login. ShowOfflineLoginAsync tries the stored
 * license and credential first, then a paired master, then shows the source picker, with
 * EnsureLicenseSyncNotExpiredAsync guarding the stored-credential route; EndFieldInstallSession
 * resets the install fields these methods share.
 */
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Domain.Entities;
using QuameTec.Infrastructure.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LibVLCSharp.Shared;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfColor = System.Windows.Media.Color;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfImage = System.Windows.Controls.Image;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfPanel = System.Windows.Controls.Panel;
using WpfPasswordBox = System.Windows.Controls.PasswordBox;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace QuameTec.Desktop.Wpf.ViewModels
{
    public sealed partial class ShellViewModel : BaseViewModel
    {
        /// <summary>
        /// Puts the shell into a fixed starting state: fixed sidebar, metric, feature, progress and
        /// exam-paper cards, empty-state texts and zeroed report values. None of these values come
        /// from a service. It ends by selecting the Dashboard section.
        /// </summary>
        private void SeedDashboard()
        {
            // Placeholder profile so the user block and sidebar badge aren't blank
            // while the account data is still loading.
            ProfileName = "QuameTec Student";
            ProfileSubtitle = "Loading profile";
            ProfileSchoolName = string.Empty;
            SubscriptionPlanName = "QuameTec Plus";
            SubscriptionSince = "—";
            SubscriptionEndDate = "—";
            SubscriptionRemainingDays = string.Empty;
            SubscriptionStatus = string.Empty;
            // These two access flags are plain fields rather than notifying properties, so
            // HasActivePremiumSubscription is raised by hand. Without that, bindings to it would
            // keep showing the previous user's premium state.
            _hasResolvedSubscriptionAccess = false;
            _hasPremiumAccess = false;
            RaisePropertyChanged(nameof(HasActivePremiumSubscription));

            // Formatted with the current culture, so the month name follows the machine's language
            // settings.
            DashboardDateText = DateTime.Today.ToString("MMMM dd, yyyy");

            // Seven sidebar entries. Home is the only one with IsSelected set, which matches the
            // Dashboard section picked by SelectSection at the end of this method.
            ReplaceItems(
                NavigationItems,
                new SidebarNavigationItemViewModel
                {
                    Title = "Home",
                    IconText = "HM",
                    IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Sidebar/sb_home_icon.png",
                    Section = Domain.Enums.AppSection.Dashboard,
                    IsSelected = true
                },
                new SidebarNavigationItemViewModel
                {
                    Title = "Subjects",
                    IconText = "SB",
                    IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Sidebar/sb_subjects_icon.png",
                    Section = Domain.Enums.AppSection.Learning
                },
                new SidebarNavigationItemViewModel
                {
                    Title = "AI Quiz",
                    IconText = "AI",
                    IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Sidebar/sb_ai_icon.png",
                    Section = Domain.Enums.AppSection.AiQuiz
                },
                new SidebarNavigationItemViewModel
                {
                    Title = "Reports",
                    IconText = "RP",
                    IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Sidebar/sb_reports_icon.png",
                    Section = Domain.Enums.AppSection.Reports
                },
                new SidebarNavigationItemViewModel
                {
                    Title = "Help",
                    IconText = "HP",
                    IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Sidebar/sb_help_icon.png",
                    Section = Domain.Enums.AppSection.Help
                },
                new SidebarNavigationItemViewModel
                {
                    Title = "Re-Learn",
                    IconText = "RL",
                    IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Sidebar/sb_redo_icon.png",
                    Section = Domain.Enums.AppSection.Relearn
                },
                new SidebarNavigationItemViewModel
                {
                    Title = "Library House",
                    IconText = "LB",
                    IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Images/Icons/pdf_icon.png",
                    Section = Domain.Enums.AppSection.LibraryHouse
                });

            // The card values are literal strings, not computed from any data.
            ReplaceItems(
                MetricCards,
                new DashboardMetricCardViewModel { Accent = "#FFFFE2A8", Value = "245", Label = "Topics", IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Images/Icons/topics_icon.png" },
                new DashboardMetricCardViewModel { Accent = "#FFD5E5FF", Value = "4", Label = "Quizzes", IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Images/Icons/quizzes_icon.png" },
                new DashboardMetricCardViewModel { Accent = "#FFFFD1D1", Value = "2", Label = "Mistakes", IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Images/Icons/mistakes_icon.png" },
                new DashboardMetricCardViewModel { Accent = "#FFD7F0D9", Value = "98%", Label = "Average", IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Images/Icons/average_icon.png" });

            ReplaceItems(
                FeatureCards,
                new DashboardActionCardViewModel
                {
                    Accent = "#FFDFF5FF",
                    Title = "Learn with Animation",
                    Subtitle = "Visual lessons & concept explainers",
                    IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Images/Icons/learnwithanimation_icon.png"
                },
                new DashboardActionCardViewModel
                {
                    Accent = "#FFF4E8FF",
                    Title = "QuizzBuddy AI",
                    Subtitle = "Practice with adaptive questions",
                    IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Images/Icons/QuizzBuddyAI_icon.png"
                },
                new DashboardActionCardViewModel
                {
                    Accent = "#FFE8F0FF",
                    Title = "Library House",
                    Subtitle = "Browse ebooks by subject",
                    IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Images/Icons/pdf_icon.png"
                },
                new DashboardActionCardViewModel
                {
                    Accent = "#FFEAF7E5",
                    Title = "Re-learn",
                    Subtitle = "Review weak areas & revisit topics",
                    IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Images/Icons/relearn_icon.png"
                });

            // ProgressValue repeats the number in ProgressText as a number (40 for "40%"), so the
            // text and the bar fill agree.
            ReplaceItems(
                LessonProgressItems,
                new LessonProgressCardViewModel { Subject = "Science", ProgressText = "40%", CompletedText = "4 of 18 lessons Completed", ProgressValue = 40 },
                new LessonProgressCardViewModel { Subject = "Mathematics", ProgressText = "80%", CompletedText = "14 of 18 lessons Completed", ProgressValue = 80 },
                new LessonProgressCardViewModel { Subject = "English", ProgressText = "40%", CompletedText = "4 of 18 lessons Completed", ProgressValue = 40 });

            ReplaceItems(
                ExamPapers,
                new ExamPaperCardViewModel { Title = "1. Gravitation", Subtitle = "Science 1 (Set-2)", ViewsText = "254 views", PrimaryActionText = "Question Paper", SecondaryActionText = "Model Answer" },
                new ExamPaperCardViewModel { Title = "2. Statistics", Subtitle = "Maths 1 (Set-2)", ViewsText = "245 views", PrimaryActionText = "Question Paper", SecondaryActionText = "Model Answer" });
            // Texts for the video panel, shown until a lesson is picked or the content API returns
            // subjects.
            CurrentVideoTitle = "No lesson selected";
            CurrentVideoSubtitle = "Pick a lesson from Learn with Animation to start playback.";
            VideoStatusMessage = "Loading lessons after login...";
            SubjectEmptyStateMessage = "Subjects will appear here after the content API returns your assigned subjects.";
            ChapterEmptyStateMessage = "Select a subject to load its chapters.";
            LessonEmptyStateMessage = "Choose a chapter to see its lesson queue.";

            // Report defaults shown until the real report values load.
            ReportAiQuizzesText = "0";
            ReportChaptersText = "0";
            ReportTopicsText = "0";
            ReportTestsText = "0";
            ReportTotalScoreText = "0%";
            ReportGradeText = "--";
            ReportGradeColor = "#FF888888";
            ReportDateText = DateTime.Today.ToString("MMMM yyyy");
            // Select's index i starts at zero while DateTime.Month starts at one, hence the i + 1.
            // For example, in March currentMonth is 3, so only "Mar" (i = 2) gets IsCurrentMonth;
            // all twelve bars start at an average of 0.
            string[] months = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
            int currentMonth = DateTime.Today.Month;
            ReplaceItems(ReportMonthlyBars, months.Select((m, i) => new ReportMonthlyBarViewModel { MonthLabel = m, Average = 0, IsCurrentMonth = (i + 1) == currentMonth }));

            // Done last, after every collection is filled, so the Dashboard section opens on
            // seeded content.
            SelectSection(Domain.Enums.AppSection.Dashboard);
        }

        // Fills the profile fields from the user's signup input until the account data loads.
        private void ApplySignupProfileMetadata()
        {
            // Builds a temporary profile from what the user typed at signup.
            ProfileName = NormalizeDashboardProfileName(SignupFullName);
            // With no standard or board picked, "10th" and "CBSE" are used, giving a subtitle such
            // as "10th - CBSE - " followed by the current year.
            string standardLabel = SelectedStandard is not null ? SelectedStandard.Name : "10th";
            string boardLabel = SelectedBoard is not null ? SelectedBoard.Name : "CBSE";
            ProfileSubtitle = $"{standardLabel} - {boardLabel} - {DateTime.Today.Year}";
        }

        // Color mapping for the package picker (MH Semi = purple, MH Marathi =
        // amber, MH English = royal blue). Boards outside Maharashtra don't carry a medium concept,
        // so they reuse their own one-color-per-board tone.
        private static string BoardMediumColorHex(string boardShort, string medium)
        {
            // A null medium becomes an empty string so the Contains checks below can't throw, and
            // lower-casing makes them case-insensitive.
            string mediumKey = (medium ?? string.Empty).ToLowerInvariant();
            if (string.Equals(boardShort, "MH", StringComparison.OrdinalIgnoreCase))
            {
                // The checks run in order, so a medium such as "Semi English" contains both "semi"
                // and "english" and still gets the purple tone.
                if (mediumKey.Contains("semi")) return "#7C3AED";
                if (mediumKey.Contains("marathi")) return "#F59E0B";
                if (mediumKey.Contains("english")) return "#2563EB";
                // An MH package whose medium matches none of the three keywords gets the same
                // fallback tone used for unknown boards.
                return "#BA8E23";
            }
            // Only CBSE and ICSE get their own colours. A null or blank boardShort fails every
            // comparison and reaches the fallback.
            if (string.Equals(boardShort, "CBSE", StringComparison.OrdinalIgnoreCase)) return "#16A34A";
            if (string.Equals(boardShort, "ICSE", StringComparison.OrdinalIgnoreCase)) return "#DC2626";
            return "#BA8E23";
        }

        // Picks the first integer found in a class label (e.g. "12th" → 12) so the
        // packages sort numerically instead of alphabetically
        // ("11th" < "12th" < ... < "1st" < "2nd" under raw string sort).
        // Anything without a number falls back to int.MaxValue, so it still sorts last.
        private static int ParseLeadingStandardNumber(string standard)
        {
            // The regex matches the first run of digits anywhere in the string, not just at the
            // start, so "Class 9" gives 9. A null label is searched as an empty string and finds
            // no match.
            var match = System.Text.RegularExpressions.Regex.Match(standard ?? string.Empty, @"\d+");
            // int.TryParse also fails on a digit run too long for an int, so an oversized number
            // sorts last along with labels that have no number.
            return match.Success && int.TryParse(match.Value, out int n) ? n : int.MaxValue;
        }

        // Abbreviates an administrative-board label to the short code the package picker shows in
        // the accordion header ("Maharashtra" → "MH", "CBSE" stays CBSE, "ICSE" stays ICSE).
        // Any other board string passes through unchanged.
        private static string BoardShortLabel(string boardName)
        {
            // A null or blank name is returned unchanged, so callers can get back null.
            // LoadPackageCatalogAsync treats that as "no board".
            if (string.IsNullOrWhiteSpace(boardName)) return boardName;
            // Matching uses Contains, so a longer label such as "Maharashtra State Board" also
            // becomes "MH".
            string normalized = boardName.ToLowerInvariant();
            if (normalized.Contains("maharashtra")) return "MH";
            if (normalized.Contains("cbse")) return "CBSE";
            if (normalized.Contains("icse")) return "ICSE";
            return boardName;
        }

        /// <summary>
        /// Rebuilds the install package picker from the field-install API. It produces three
        /// things: a flat AvailablePackages list, PackageGroups keyed by board, standard and medium
        /// (each holding its packages as Subjects), and one starting picker row.
        /// </summary>
        private async Task LoadPackageCatalogAsync()
        {
            // With no API client, nothing is loaded and the collections keep whatever they held
            // before.
            if (_fieldInstallApiClient is null) return;

            IsPackageCatalogLoading = true;
            PackageCatalogStatusMessage = string.Empty;
            try
            {
                // ConfigureAwait(true) brings the continuation back to the UI thread. That is
                // required because the bound observable collections are changed below.
                PackageCatalogResultDto result = await _fieldInstallApiClient.ListPackagesAsync().ConfigureAwait(true);
                // The collections are cleared only after the call returns, so the previous catalog
                // stays visible while loading. On an unsuccessful result they end up empty.
                AvailablePackages.Clear();
                PackageGroups.Clear();
                PackagePickerRows.Clear();

                if (!result.IsSuccess)
                {
                    // Sends the user to the comma-separated PackageId box, which
                    // SubmitInstallationRequestCoreAsync reads whenever HasPackageCatalogItems is
                    // false.
                    PackageCatalogStatusMessage = (result.ErrorMessage ?? "Could not load the package catalog.")
                        + " You can still type PackageId(s) below manually.";
                    RaisePropertyChanged(nameof(HasPackageCatalogItems));
                    return;
                }

                // A null Items list is treated as an empty catalog rather than throwing.
                foreach (PackageCatalogItemDto item in result.Items ?? Array.Empty<PackageCatalogItemDto>())
                {
                    // Entries without a PackageId are skipped, since there would be nothing to put
                    // in RequestedPackageIds for them.
                    if (string.IsNullOrWhiteSpace(item.PackageId)) continue;

                    // Title falls back from Subject to Title to PackageId. An item with only a
                    // PackageId therefore shows its id.
                    var selectable = new SelectablePackageViewModel
                    {
                        PackageId = item.PackageId,
                        // The Subject is the headline so packages with the same title are
                        // visibly different rows in the picker.
                        Title = string.IsNullOrWhiteSpace(item.Subject) ? (string.IsNullOrWhiteSpace(item.Title) ? item.PackageId : item.Title) : item.Subject,
                        Description = item.Description,
                        Board = item.Board,
                        Medium = item.Medium,
                        Standard = item.Standard,
                        Subject = item.Subject
                    };
                    // Keeps the selected-package counter current as checkboxes toggle. The handler
                    // is attached to each new item, so a fresh load wires up the fresh items.
                    selectable.PropertyChanged += (_, e) =>
                    {
                        if (e.PropertyName == nameof(SelectablePackageViewModel.IsSelected))
                            RaisePropertyChanged(nameof(TotalSelectedPackageCount));
                    };
                    AvailablePackages.Add(selectable);

                    // Packages without Board/Medium are grouped together rather than dropped,
                    // so no package is hidden.
                    PackageGroupViewModel? group = PackageGroups.FirstOrDefault(g =>
                        string.Equals(g.Board, item.Board, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(g.Standard, item.Standard, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(g.Medium, item.Medium, StringComparison.OrdinalIgnoreCase));
                    // The lookup is case-insensitive on all three keys, and string.Equals treats
                    // two nulls as equal. So "maharashtra"/"10th"/"Semi" lands in the same group
                    // as "Maharashtra"/"10th"/"semi", and the first item of a combination creates
                    // the group.
                    if (group is null)
                    {
                        // Blank parts are filtered out before joining. Board "Maharashtra",
                        // Standard "10th", Medium "Semi" gives "MH · 10th · Semi Medium"; an item
                        // with all three blank gets the label "Other".
                        IEnumerable<string> labelParts = new[]
                        {
                            // Administrative board gets abbreviated for the at-a-glance header
                            // (Maharashtra → MH, CBSE → CBSE, ICSE → ICSE) — the full name still
                            // lives in Board.
                            BoardShortLabel(item.Board),
                            item.Standard,
                            string.IsNullOrWhiteSpace(item.Medium) ? null : $"{item.Medium} Medium"
                        }.Where(p => !string.IsNullOrWhiteSpace(p));
                        // A blank board stays blank here (BoardShortLabel returns it unchanged),
                        // which is what sends it to the "OTHER" tab below.
                        string boardShort = BoardShortLabel(item.Board);
                        // Tab bucket derived from the abbreviated Board —
                        // "MH - Semi Medium" rather than the full "Maharashtra - Semi Medium", and
                        // falls to "OTHER" when a package carries no board at all.
                        string boardMediumGroupKey;
                        if (string.IsNullOrWhiteSpace(boardShort))
                            boardMediumGroupKey = "OTHER";
                        else
                        {
                            // A board with no medium still gets its own tab, for example "CBSE -
                            // Other Medium".
                            string mediumLabel = string.IsNullOrWhiteSpace(item.Medium) ? "Other Medium" : $"{item.Medium} Medium";
                            boardMediumGroupKey = $"{boardShort} - {mediumLabel}";
                        }
                        // Each group keeps the raw Board, Standard and Medium it was matched on,
                        // so later items compare against the first item's spelling.
                        group = new PackageGroupViewModel
                        {
                            GroupLabel = labelParts.Any() ? string.Join(" · ", labelParts) : "Other",
                            BoardMediumGroupKey = boardMediumGroupKey,
                            GroupColorHex = BoardMediumColorHex(boardShort, item.Medium),
                            StandardSortIndex = ParseLeadingStandardNumber(item.Standard),
                            Board = item.Board,
                            Standard = item.Standard,
                            Medium = item.Medium
                        };
                        PackageGroups.Add(group);
                    }
                    // The back-reference lets a package reach its group from a selection made on
                    // the package itself.
                    selectable.ParentGroup = group;
                    // Packages keep catalog order inside a group, and groups keep the order in
                    // which their first package appeared.
                    group.Subjects.Add(selectable);
                }

                // Seed the Class/Subject picker with one row already filled with the first group so
                // the picker is usable immediately.
                if (PackageGroups.Count > 0)
                {
                    // Only added when at least one group exists, so an empty catalog leaves the
                    // picker with no rows.
                    PackagePickerRows.Add(new PackagePickerRowViewModel { SelectedGroup = PackageGroups.FirstOrDefault() });
                }

                // Raised on both the success and failure paths after the collections change, so
                // the view switches between the picker and the manual-entry box.
                RaisePropertyChanged(nameof(HasPackageCatalogItems));
            }
            finally
            {
                // Runs even if ListPackagesAsync throws. The exception still reaches the caller,
                // but the loading indicator is cleared.
                IsPackageCatalogLoading = false;
            }
        }

        /// <summary>
        /// Entry point for the submit button. The real send lives in
        /// SubmitInstallationRequestCoreAsync; this method first applies the cooldown and
        /// duplicate-request guards.
        /// </summary>
        private async Task SubmitInstallationRequestAsync()
        {
            if (_fieldInstallApiClient is null) return;
            // Raised before any check so that whichever status message is set below is scrolled
            // into view.
            ScrollFieldInstallFormToTopRequested?.Invoke(this, EventArgs.Empty);

            if (IsInstallRequestCooldownActive)
            {
                FieldInstallTokenStatusMessage = $"Please wait {InstallRequestCooldownSecondsRemaining}s before submitting another request.";
                return;
            }
            // After one successful submit, a further press only shows the duplicate-request
            // confirmation and sends nothing from here.
            if (_hasSubmittedInstallRequestOnce)
            {
                IsDuplicateRequestConfirmationVisible = true;
                return;
            }
            await SubmitInstallationRequestCoreAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Validates the form, sends the request, and on success records the request code that the
        /// status and license calls depend on.
        /// </summary>
        private async Task SubmitInstallationRequestCoreAsync()
        {
            // Selected catalog packages when the catalog loaded, otherwise the manually
            // typed comma-separated PackageIds.
            string[] packageIds = HasPackageCatalogItems
                ? AvailablePackages.Where(p => p.IsSelected).Select(p => p.PackageId).ToArray()
                : (NewRequestPackageIds ?? string.Empty).Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
            // Manual entry "P1, ,P2" splits and trims to ["P1", "P2"]. An empty box, or a loaded
            // catalog with nothing ticked, gives zero ids and stops here.
            if (packageIds.Length == 0)
            {
                FieldInstallTokenStatusMessage = "Select at least one subject from package.";
                return;
            }
            // Whitespace-only text counts as missing. School region is the only optional field.
            if (string.IsNullOrWhiteSpace(NewRequestSchoolName)
                || string.IsNullOrWhiteSpace(NewRequestTechnicianMobile)
                || string.IsNullOrWhiteSpace(NewRequestEndUserMobile)
                || string.IsNullOrWhiteSpace(NewRequestEndUserFirstName)
                || string.IsNullOrWhiteSpace(NewRequestEndUserSurname)
                || string.IsNullOrWhiteSpace(NewRequestDeploymentType))
            {
                FieldInstallTokenStatusMessage = "School name, technician mobile, end-user mobile, end-user name & surname, and deployment type are required.";
                return;
            }

            // Both mobile numbers must be exactly 10 digits once normalized.
            string technicianMobileDigits = NormalizeMobileNumber(NewRequestTechnicianMobile);
            string endUserMobileDigits = NormalizeMobileNumber(NewRequestEndUserMobile);
            // The length checks run on the normalized digits, and those digits, not the raw text,
            // are what gets sent.
            if (technicianMobileDigits.Length != 10)
            {
                FieldInstallTokenStatusMessage = "Technician mobile number must be exactly 10 digits.";
                return;
            }
            if (endUserMobileDigits.Length != 10)
            {
                FieldInstallTokenStatusMessage = "End-user mobile number must be exactly 10 digits.";
                return;
            }

            // The busy flag and status text are set only after every check passes, so a validation
            // failure never shows "Submitting request...".
            IsInstallRequestBusy = true;
            FieldInstallTokenStatusMessage = string.Empty;
            InstallRequestStatusText = "Submitting request...";
            try
            {
                // The technician's normalized mobile is sent as TechnicianUserId, and a blank
                // region is sent as null rather than an empty string.
                InstallationRequestStatusDto result = await _fieldInstallApiClient.SubmitRequestAsync(new SubmitInstallationRequestDto
                {
                    SchoolName = NewRequestSchoolName.Trim(),
                    SchoolRegion = string.IsNullOrWhiteSpace(NewRequestSchoolRegion) ? null : NewRequestSchoolRegion.Trim(),
                    TechnicianUserId = technicianMobileDigits,
                    EndUserMobileNumber = endUserMobileDigits,
                    EndUserFirstName = NewRequestEndUserFirstName?.Trim(),
                    EndUserSurname = NewRequestEndUserSurname?.Trim(),
                    DeploymentType = NewRequestDeploymentType,
                    AppVersion = AppBuildVersion,
                    RequestedPackageIds = packageIds
                }).ConfigureAwait(true);

                // A failed submit leaves _hasSubmittedInstallRequestOnce false and starts no
                // cooldown, so the user can correct the form and submit again straight away.
                if (!result.IsSuccess)
                {
                    InstallRequestStatusText = string.Empty;
                    FieldInstallTokenStatusMessage = result.ErrorMessage ?? "Failed to submit request.";
                    return;
                }

                // Stored for CheckInstallationRequestStatusAsync and
                // FetchInstallationLicenseAsync, which both do nothing while this code is blank.
                InstallRequestCode = result.RequestCode;
                InstallRequestStatusText = $"Submitted - request code {result.RequestCode}. Awaiting back-office approval.";

                // Marks the request as sent and starts the cooldown before another submit.
                _hasSubmittedInstallRequestOnce = true;
                // The flag and the cooldown are set before the modal message box, so they are
                // already in effect while it is open.
                StartInstallRequestCooldown();

                MessageBox.Show(
                    "Installation request sent successfully!",
                    "Installation Request Submitted",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            finally
            {
                // Cleared in finally so the form unlocks even if SubmitRequestAsync throws.
                IsInstallRequestBusy = false;
            }
        }

        /// <summary>
        /// Polls the server for the stored request code. Both errors and results are written to
        /// InstallRequestStatusText, not to the field-install token message.
        /// </summary>
        private async Task CheckInstallationRequestStatusAsync()
        {
            if (_fieldInstallApiClient is null || string.IsNullOrWhiteSpace(InstallRequestCode)) return;

            IsInstallRequestBusy = true;
            FieldInstallTokenStatusMessage = string.Empty;
            try
            {
                InstallationRequestStatusDto result = await _fieldInstallApiClient.GetStatusAsync(InstallRequestCode.Trim()).ConfigureAwait(true);
                if (!result.IsSuccess)
                {
                    InstallRequestStatusText = result.ErrorMessage ?? "Could not check status.";
                    return;
                }
                // A status with a decision note reads "Status: <status> (<note>)". Without a note
                // the parentheses are left out.
                InstallRequestStatusText = $"Status: {result.Status}" + (string.IsNullOrWhiteSpace(result.DecisionNote) ? string.Empty : $" ({result.DecisionNote})");
            }
            finally
            {
                IsInstallRequestBusy = false;
            }
        }

        /// <summary>
        /// Both the API client and the token validator are required, because the fetched bytes are
        /// checked locally before anything is kept.
        /// </summary>
        private async Task FetchInstallationLicenseAsync()
        {
            if (!(_fieldInstallApiClient is not null && _installAuthorizationValidator is not null) || string.IsNullOrWhiteSpace(InstallRequestCode)) return;

            IsInstallRequestBusy = true;
            FieldInstallTokenStatusMessage = string.Empty;
            try
            {
                // The code is trimmed the same way as in the status call, so stray spaces typed
                // into it don't change the request.
                FetchLicenseResultDto fetch = await _fieldInstallApiClient.FetchLicenseAsync(InstallRequestCode.Trim()).ConfigureAwait(true);
                if (!fetch.IsSuccess)
                {
                    FieldInstallTokenStatusMessage = fetch.ErrorMessage ?? "License not available yet - check status first.";
                    return;
                }

                // Verifies the downloaded token bytes locally. Only the Status string "Valid"
                // accepts the token; "Expired" and every other value reject it with a message.
                InstallTokenLoadResultDto result = _installAuthorizationValidator.LoadAndVerify(fetch.TokenJsonBytes);
                switch (result.Status)
                {
                    case "Valid":
                        {
                            // The token is held as pending only. It becomes active after the user
                            // confirms it in ConfirmFieldInstallToken.
                            _pendingFieldInstallToken = result.Token;
                            FieldInstallTokenStatusMessage = string.Empty;
                            RaiseFieldInstallPropertiesChanged();
                            if (_licenseSyncService is not null)
                            {
                                // License tracking starts as soon as the token verifies, keyed by
                                // the trimmed request code, even though the install hasn't been
                                // confirmed yet.
                                _licenseSyncService.BeginTracking(InstallRequestCode.Trim());
                                // Fire-and-forget initial sync so the license status has
                                // real values before confirmation renders.
                                _ = SyncLicenseNowAsync();
                            }
                            // Moves to the token screen, where the user confirms the pending
                            // token.
                            SetCurrentScreen(AuthScreen.FieldInstallTokenEntry);
                            break;
                        }
                    case "Expired":
                        FieldInstallTokenStatusMessage = "This install authorization has expired - request a new one from back office.";
                        break;
                    // Covers any status other than Valid and Expired. The validator's own error
                    // text is used when it gives one.
                    default:
                        FieldInstallTokenStatusMessage = string.IsNullOrWhiteSpace(result.ErrorMessage)
                            ? "This is not a valid install authorization."
                            : result.ErrorMessage;
                        break;
                }
            }
            finally
            {
                IsInstallRequestBusy = false;
            }
        }

        /// <summary>
        /// Without a pending token this does nothing. Otherwise it starts a new install session:
        /// every per-install flag is reset so nothing carries over from an earlier session, and
        /// login switches to technician verification.
        /// </summary>
        private void ConfirmFieldInstallToken()
        {
            if (_pendingFieldInstallToken is null) return;
            _activeFieldInstallToken = _pendingFieldInstallToken;
            _pendingFieldInstallToken = null;
            _fieldInstallTechnicianVerified = false;
            _fieldInstallEndUserVerified = false;
            _fieldInstallAnchorServerTimeUtc = null;
            _fieldInstallTechnicianMobile = null;
            _fieldInstallCompletionReported = false;

            // Switches login to technician mode and fills in the mobile number from the token. A
            // token without a technician id leaves the field empty instead of null.
            _loginFlowKind = LoginFlowKind.FieldInstallTechnician;
            LoginMobileNumber = _activeFieldInstallToken.TechnicianUserId ?? string.Empty;
            LoginOtp = string.Empty;
            // Clears any device-limit state left from an earlier login attempt so it doesn't show
            // on the technician login screen.
            IsDeviceLimitReached = false;
            DeviceLimitDevices.Clear();
            StatusMessage = "Technician: verify your own mobile number to begin this install.";

            RaiseFieldInstallPropertiesChanged();
            // Called last, after the flow kind and fields are set, so the login screen opens
            // already in technician mode.
            SetCurrentScreen(AuthScreen.Login);
        }

        /// <summary>
        /// Drops both the pending and active tokens and returns the login flow to normal online
        /// login. The current screen is left unchanged.
        /// </summary>
        private void EndFieldInstallSession()
        {
            _activeFieldInstallToken = null;
            _pendingFieldInstallToken = null;
            _fieldInstallTechnicianVerified = false;
            _fieldInstallEndUserVerified = false;
            _fieldInstallAnchorServerTimeUtc = null;
            _fieldInstallTechnicianMobile = null;
            _fieldInstallCompletionReported = false;
            IsFieldInstallCompletionVisible = false;
            _loginFlowKind = LoginFlowKind.OnlineLogin;
            FieldInstallTokenStatusMessage = string.Empty;
            RaiseFieldInstallPropertiesChanged();
        }

        // Gate in front of the offline-credential-based paths: once the tracked license's
        // grace window has expired, tries SyncNowAsync one final time and, if the grace
        // window is still expired, locks the device and returns to the welcome screen.
        // Returns true only when the caller is clear to proceed into the library.
        private async Task<bool> EnsureLicenseSyncNotExpiredAsync()
        {
            // Without a license sync service there is nothing to check, so the caller may proceed.
            if (_licenseSyncService is null) return true;

            // Treat "couldn't determine" the same as "not expired": a throw here must never
            // wedge the app behind its own safety check. Logged so it doesn't vanish silently.
            LicenseSyncStatusDto status;
            try
            {
                status = _licenseSyncService.GetStatus();
            }
            catch (Exception ex)
            {
                AppErrorLog.LogException("LicenseSync", "GetStatus threw in the offline login gate - allowing login so the user is not stranded.", ex);
                return true;
            }
            // A sync is attempted only when a license is tracked and its grace window has already
            // expired; in every other case the caller proceeds without a network call.
            if (!status.HasTrackedLicense || !status.IsGracePeriodExpired) return true;

            try
            {
                // If SyncNowAsync throws, status keeps the earlier expired value, so the device
                // still ends up locked out below.
                status = await _licenseSyncService.SyncNowAsync(AppBuildVersion).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                AppErrorLog.LogException("LicenseSync", "SyncNowAsync threw in the offline login gate - falling back to the stored grace status.", ex);
            }
            // Raised whether the sync succeeded or not, so license status bindings show the latest
            // status.
            RaiseLicenseSyncPropertiesChanged();

            // Only the result after the sync attempt decides the outcome: a successful sync that
            // clears the expiry lets the user in.
            if (!status.IsGracePeriodExpired) return true;

            IsDeviceLockedOut = true;
            DeviceLockedOutMessage = "This device's install authorization hasn't been able to reach the server in over 10 days. Connect to the internet and try again, or use \"Sync License Now\" in Offline Settings.";
            MessageBox.Show(
                "Sync required before you can proceed. Connect to the internet and sync your license to continue.",
                "License Sync Required",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            // Returns false after moving to the welcome screen, and callers treat false as "stop".
            SetCurrentScreen(AuthScreen.Welcome);
            return false;
        }

        // Re-opens the local library from the license and stored credential already on
        // disk, with no network and no source setup in the way. Returns false (caller falls
        // through to the source picker) when there isn't usable local state yet.
        private async Task<bool> TryAutoEnterOfflineLibraryAsync()
        {
            // Without a license manager there is no local state to reopen, so the caller falls
            // through.
            if (_licenseManager is null) return false;

            // A tampered license locks the device and wipes the stored session
            // rather than falling through to the source picker below.
            LicenseCheckResultDto licenseCheck = _licenseManager.CheckAutoLogin();
            // Returns true even though the library isn't opened. That tells ShowOfflineLoginAsync
            // to stop, so the welcome screen and lockout message stay up.
            if (licenseCheck.Status == "Tampered")
            {
                IsDeviceLockedOut = true;
                DeviceLockedOutMessage = "This device failed a security check for offline access and has been locked. Please contact support to reactivate it.";
                // The null-conditional means nothing is cleared when no credential store is
                // configured.
                _offlineCredentialStore?.Clear();
                SetCurrentScreen(AuthScreen.Welcome);
                return true;
            }

            // Any status other than "Valid" or "Tampered" falls through to the other offline
            // options without locking anything.
            if (licenseCheck.Status != "Valid") return false;

            AuthResultDto? stored = _offlineCredentialStore?.Load();
            // Reuses the same five-part check as everywhere else; a missing or partial stored
            // login sends the caller on to pairing or the source picker.
            if (!IsValidOfflineCredential(stored)) return false;

            // When the gate fails it has already moved to the welcome screen, so true is returned
            // to stop the caller from overriding that screen.
            if (!await EnsureLicenseSyncNotExpiredAsync().ConfigureAwait(true)) return true;

            // The license is set before EnterOfflineLibrary runs, so that method sees the license
            // that was just checked.
            _currentOfflineLicense = licenseCheck.License;
            EnterOfflineLibrary(stored!);
            return true;
        }

        /// <summary>
        /// Tries three routes in order: the stored license and credential, then auto-login against
        /// a paired master, then the Master/Client source picker for a new device.
        /// </summary>
        private async Task ShowOfflineLoginAsync()
        {
            if (await TryAutoEnterOfflineLibraryAsync().ConfigureAwait(true)) return;

            // Before dropping the user onto the master/client source picker, try the
            // account-less path when this device has already been paired with a master.
            if (_pairingConfigurationService is not null)
            {
                PairingConfigurationDto pairingConfig = _pairingConfigurationService.GetConfiguration();
                // Pairing is tried only when both a master IP address and a stored pairing token
                // exist.
                if (!string.IsNullOrWhiteSpace(pairingConfig.MasterIpAddress) && pairingConfig.HasStoredToken)
                {
                    if (await TryAutoLoginPairedDeviceAsync().ConfigureAwait(true))
                    {
                        IsDeviceLockedOut = false;
                        // Passes whatever the credential store loads, which is null when no store
                        // is configured.
                        EnterOfflineLibrary(_offlineCredentialStore?.Load());
                        return;
                    }
                }
            }

            // Clears any earlier lockout before showing the source picker, since reaching this
            // point means neither automatic route locked the device.
            IsDeviceLockedOut = false;
            _loginFlowKind = LoginFlowKind.MasterModeOffline;
            SetCurrentScreen(AuthScreen.OfflineLibrary);
            // Show the Master/Client choice directly, with the advanced LAN setup collapsed.
            OfflineSetupSelectedMode = null;
            IsAdvancedLanSetupExpanded = false;
            IsOfflineSourceSetupVisible = true;
            OfflineStatusMessage = "New device - choose Master Mode (verify your mobile number once, then share content with other devices) or Client Mode (connect to a device that's already sharing - no verification needed).";
        }

        /// <summary>
        /// A stored login counts as usable only when all five hold: it exists, it succeeded, and it
        /// has an access token, a session and a session user id.
        /// </summary>
        private static bool IsValidOfflineCredential(AuthResultDto? credential)
        {
            return credential is not null
                && credential.IsSuccess
                && !string.IsNullOrWhiteSpace(credential.AccessToken)
                && credential.Session is not null
                && !string.IsNullOrWhiteSpace(credential.Session.UserId);
        }

        // Best-effort re-issue of the offline license covering every package available
        // locally or over the LAN; failures are ignored.
        private async Task RefreshOfflineLicenseEntitlementsAsync(string userId)
        {
            // Needs the license manager, the license issuer and a non-blank user id; without any
            // of them the current license is left as it is.
            if (_licenseManager is null || _devLicenseIssuer is null || string.IsNullOrWhiteSpace(userId)) return;

            try
            {
                // Package ids are gathered from up to three sources: imported local content, the
                // LAN provider and the paired LAN provider. A source that isn't configured is
                // skipped.
                var packageIds = new List<string>();

                if (_offlineContentManager is not null)
                {
                    IList<OfflineContentItemDto> local = await _offlineContentManager.GetImportedContentAsync().ConfigureAwait(true);
                    packageIds.AddRange(local.Select(c => c.PackageId));
                }

                if (_lanContentProvider is not null)
                {
                    ContentProviderAvailabilityDto lanAvailability = await _lanContentProvider.CheckAvailabilityAsync().ConfigureAwait(true);
                    // A LAN source that reports itself unavailable adds nothing, and the license
                    // is still issued from the other sources.
                    if (lanAvailability.IsAvailable)
                    {
                        IList<OfflineContentItemDto> lanContent = await _lanContentProvider.GetContentAsync().ConfigureAwait(true);
                        packageIds.AddRange(lanContent.Select(c => c.PackageId));
                    }
                }

                if (_pairedLanContentProvider is not null)
                {
                    ContentProviderAvailabilityDto pairedAvailability = await _pairedLanContentProvider.CheckAvailabilityAsync().ConfigureAwait(true);
                    if (pairedAvailability.IsAvailable)
                    {
                        IList<OfflineContentItemDto> pairedContent = await _pairedLanContentProvider.GetContentAsync().ConfigureAwait(true);
                        packageIds.AddRange(pairedContent.Select(c => c.PackageId));
                    }
                }

                // Blank ids are dropped and duplicates removed with the default case-sensitive
                // comparison, so ["A", "A", " ", "B"] becomes ["A", "B"].
                string[] distinctPackageIds = packageIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToArray();
                OfflineLicense license = _devLicenseIssuer.IssueLicense(userId, distinctPackageIds, OfflineLicenseValidity);
                // The license is saved to disk first and then cached in _currentOfflineLicense. If
                // either the issue or the save throws, the catch below skips the in-memory update.
                _licenseManager.PersistLicense(license);
                _currentOfflineLicense = license;
            }
            catch (Exception)
            {
            }
        }
    }
}
