/*
 * Bindable models for cards, list rows, quiz and test questions, devices and the help screen. The
 * ones derived from BaseViewModel raise a change notification only when a setter receives a
 * different value. Derived read-only properties such as labels, badges and button texts hold no
 * state of their own, so each notifying setter that feeds one also raises that property's name.
 * Quiz questions turn the selected options or match pairs into an answer string on demand.
 * HelpViewModel fills its help tiles and default FAQs in its constructor, lets the host replace
 * the FAQs, and submits the counselling form through a callback the host must supply first.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using QuameTec.Application.DTOs;

namespace QuameTec.Desktop.Wpf.ViewModels
{
    public sealed class ChapterCardViewModel : BaseViewModel
    {
        private string _topicsText;
        private string _exercisesText;
        private string _testsText;
        private bool _isBookmarked;
        private string _bookmarkLabel;
        private bool _isLocked;
        private string _accessBadgeText;
        private string _accessHint;

        /// <summary>
        /// ChapterId and ChapterName are plain auto-properties with no notification, so they must
        /// be set before the card is bound; later changes will not reach the view.
        /// </summary>
        public string ChapterId { get; set; }
        public string ChapterName { get; set; }

        public string TopicsText
        {
            get => _topicsText;
            set
            {
                if (_topicsText == value) return;
                _topicsText = value;
                RaisePropertyChanged(nameof(TopicsText));
            }
        }

        public string ExercisesText
        {
            get => _exercisesText;
            set
            {
                if (_exercisesText == value) return;
                _exercisesText = value;
                RaisePropertyChanged(nameof(ExercisesText));
            }
        }

        public string TestsText
        {
            get => _testsText;
            set
            {
                if (_testsText == value) return;
                _testsText = value;
                RaisePropertyChanged(nameof(TestsText));
            }
        }

        public bool IsBookmarked
        {
            get => _isBookmarked;
            set
            {
                if (_isBookmarked == value) return;
                _isBookmarked = value;
                RaisePropertyChanged(nameof(IsBookmarked));
                // Keeps the label in step with the flag: true gives "Bookmarked" and false gives
                // "Bookmark". Until the flag is first set to true, the label stays null, because
                // false equals the default and the setter returns early.
                BookmarkLabel = value ? "Bookmarked" : "Bookmark";
            }
        }

        public string BookmarkLabel
        {
            get => _bookmarkLabel;
            set
            {
                if (_bookmarkLabel == value) return;
                _bookmarkLabel = value;
                RaisePropertyChanged(nameof(BookmarkLabel));
            }
        }

        public bool IsLocked
        {
            get => _isLocked;
            set
            {
                if (_isLocked == value) return;
                _isLocked = value;
                RaisePropertyChanged(nameof(IsLocked));
                // CanBookmark is computed from IsLocked, so it has to be raised here; without
                // this, bindings to it would keep the old value.
                RaisePropertyChanged(nameof(CanBookmark));
            }
        }

        public string AccessBadgeText
        {
            get => _accessBadgeText;
            set
            {
                if (_accessBadgeText == value) return;
                _accessBadgeText = value;
                RaisePropertyChanged(nameof(AccessBadgeText));
            }
        }

        public string AccessHint
        {
            get => _accessHint;
            set
            {
                if (_accessHint == value) return;
                _accessHint = value;
                RaisePropertyChanged(nameof(AccessHint));
            }
        }

        public bool CanBookmark => !IsLocked;
    }

    /// <summary>
    /// Plain data holder with no change notification; its values are read once when the tile is
    /// bound.
    /// </summary>
    public sealed class SubjectCardViewModel
    {
        public string SubjectId { get; set; }
        public string SubjectName { get; set; }
        public string IconUrl { get; set; }
        public string LessonCountText { get; set; }
    }

    public sealed class OfflineHierarchyOptionViewModel
    {
        public string Label { get; set; }

        /// <summary>
        /// 1-based ordinal, or 0 when the value is unknown — in which case
        /// <see cref="DisplayLabel"/> just echoes the raw <see cref="Label"/>.
        /// </summary>
        public int Number { get; set; }

        /// <summary>
        /// Adds the ordinal only when it is known and the label does not already start with a
        /// digit. For example, Number 3 with "Algebra" gives "3. Algebra", while "3 Algebra", or
        /// any label with Number 0, comes back unchanged. The prefixed form trims the label and the
        /// fallback does not.
        /// </summary>
        public string DisplayLabel => Number > 0
            && !string.IsNullOrEmpty(Label)
            && !char.IsDigit(Label.TrimStart()[0])
            ? $"{Number}. {Label.Trim()}"
            : Label;

        public int Count { get; set; }
        /// <summary>
        /// Uses the singular only for exactly one: 0 gives "0 items", 1 gives "1 item" and 5 gives
        /// "5 items".
        /// </summary>
        public string CountText => Count == 1 ? "1 item" : $"{Count} items";

        /// <summary>
        /// Number of standards under this bucket, shown as <see cref="StandardCountText"/>.
        /// </summary>
        public int StandardCount { get; set; }
        /// <summary>
        /// Follows the same singular rule as CountText, applied to StandardCount.
        /// </summary>
        public string StandardCountText => StandardCount == 1 ? "1 standard" : $"{StandardCount} standards";

        // Validity indicator: expired content takes precedence over not-yet-valid
        // content; ExpiryDateUtc supplies the date shown in the expired badge.
        public bool HasExpiredContent { get; set; }
        /// <summary>
        /// DateTime.MinValue, the default, means no expiry date is known, and the badge then drops
        /// the date part.
        /// </summary>
        public DateTime ExpiryDateUtc { get; set; }
        /// <summary>
        /// Resolves to one of five texts, checked in order: expired with or without a date, not yet
        /// valid with or without a date, and otherwise "Valid". ToLocalTime treats any value whose
        /// Kind is not Local as UTC. The result is printed as the day without a leading zero, the
        /// culture's short month name and a four-digit year. The inputs are plain auto-properties,
        /// so nothing notifies when this text changes.
        /// </summary>
        public string ValidityBadgeText
        {
            get
            {
                if (HasExpiredContent)
                {
                    return ExpiryDateUtc == DateTime.MinValue
                        ? "Expired"
                        : "Expired on " + ExpiryDateUtc.ToLocalTime().ToString("d MMM yyyy");
                }
                if (HasNotYetValidContent)
                {
                    // MinValue again stands for an unknown date; here the fallback is "Locked",
                    // while UnlockBadgeText falls back to "Unlocks later".
                    return UnlockDateUtc == DateTime.MinValue
                        ? "Locked"
                        : "Unlocks " + UnlockDateUtc.ToLocalTime().ToString("d MMM yyyy");
                }
                return "Valid";
            }
        }

        // Not-yet-valid indicator
        public bool HasNotYetValidContent { get; set; }
        public DateTime UnlockDateUtc { get; set; }
        /// <summary>
        /// Unlike ValidityBadgeText, this ignores expiry and returns an empty string rather than
        /// null when nothing is pending.
        /// </summary>
        public string UnlockBadgeText
        {
            get
            {
                if (!HasNotYetValidContent) return string.Empty;
                return UnlockDateUtc == DateTime.MinValue ? "Unlocks later" : $"Unlocks {UnlockDateUtc.ToLocalTime():d MMM yyyy}";
            }
        }

        public string IconImagePath { get; set; }
    }

    /// <summary>
    /// Per-package validity tile.
    /// </summary>
    public sealed class OfflinePackageExpiryViewModel
    {
        /// <summary>
        /// IsExpired and ExpiryText are set independently, and nothing here keeps them consistent.
        /// </summary>
        public string PackageId { get; set; }
        public string Title { get; set; }
        public bool IsExpired { get; set; }
        public string ExpiryText { get; set; }
    }
    /// <summary>
    /// GradeColor is held as text, not as a brush, so whatever binds to it has to convert it into a
    /// color.
    /// </summary>
    public sealed class ReportSubjectGradeViewModel
    {
        public string SubjectName { get; set; }
        public string IconUrl { get; set; }
        public string GradeBadge { get; set; }
        public string GradeColor { get; set; }
    }

    public sealed class ReportMonthlyBarViewModel
    {
        public string MonthLabel { get; set; }
        /// <summary>
        /// Average is stored raw, and this class does no rounding or scaling for display.
        /// </summary>
        public double Average { get; set; }
        public bool IsCurrentMonth { get; set; }
    }

    /// <summary>
    /// Only IsCompleted and IsSelected notify; the title, URL and position text are expected to be
    /// set before binding.
    /// </summary>
    public sealed class LessonVideoItemViewModel : BaseViewModel
    {
        private bool _isSelected;
        private bool _isCompleted;

        public string TopicId { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string VideoUrl { get; set; }
        public string LastPositionText { get; set; }
        public bool IsCompleted
        {
            get => _isCompleted;
            set
            {
                if (_isCompleted == value)
                    return;

                _isCompleted = value;
                RaisePropertyChanged(nameof(IsCompleted));
                // CompletionText derives from IsCompleted, so it is raised alongside it; false,
                // the default, reads "In Progress".
                RaisePropertyChanged(nameof(CompletionText));
            }
        }

        public string CompletionText => IsCompleted ? "Completed" : "In Progress";

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value)
                    return;

                _isSelected = value;
                RaisePropertyChanged(nameof(IsSelected));
            }
        }
    }

    /// <summary>
    /// Keeps the display name and RawChapterName side by side, and TopicCount is already text.
    /// IsLocked raises only itself here, because nothing on this class derives from it.
    /// </summary>
    public sealed class QuizChapterSelectionViewModel : BaseViewModel
    {
        private bool _isSelected;
        private bool _isLocked;
        private string _accessHint;

        public string ChapterId { get; set; }
        public string ChapterName { get; set; }
        public string RawChapterName { get; set; }
        public string TopicCount { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                RaisePropertyChanged(nameof(IsSelected));
            }
        }

        public bool IsLocked
        {
            get => _isLocked;
            set
            {
                if (_isLocked == value) return;
                _isLocked = value;
                RaisePropertyChanged(nameof(IsLocked));
            }
        }

        public string AccessHint
        {
            get => _accessHint;
            set
            {
                if (_accessHint == value) return;
                _accessHint = value;
                RaisePropertyChanged(nameof(AccessHint));
            }
        }
    }

    /// <summary>
    /// Selection and the two highlight flags are independent, and nothing here stops an option from
    /// being marked both correct and wrong, so whatever grades the answer sets each flag.
    /// </summary>
    public sealed class QuizAnswerOptionViewModel : BaseViewModel
    {
        private bool _isSelected;
        private bool _isCorrectHighlighted;
        private bool _isWrongHighlighted;

        public string OptionId { get; set; }
        public string OptionText { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                RaisePropertyChanged(nameof(IsSelected));
            }
        }

        public bool IsCorrectHighlighted
        {
            get => _isCorrectHighlighted;
            set
            {
                if (_isCorrectHighlighted == value) return;
                _isCorrectHighlighted = value;
                RaisePropertyChanged(nameof(IsCorrectHighlighted));
            }
        }

        public bool IsWrongHighlighted
        {
            get => _isWrongHighlighted;
            set
            {
                if (_isWrongHighlighted == value) return;
                _isWrongHighlighted = value;
                RaisePropertyChanged(nameof(IsWrongHighlighted));
            }
        }
    }

    /// <summary>
    /// Represents one row of a match question: a fixed left item plus a choice among RightOptions.
    /// The choice is recorded by id in SelectedRightOptionId, which is what GetAnswer reads, not
    /// through each option's IsSelected.
    /// </summary>
    public sealed class QuizMatchPairViewModel : BaseViewModel
    {
        private string _selectedRightOptionId;

        public string LeftOptionId { get; set; }
        public string LeftText { get; set; }
        public ObservableCollection<QuizAnswerOptionViewModel> RightOptions { get; set; }

        public string SelectedRightOptionId
        {
            get => _selectedRightOptionId;
            set
            {
                if (_selectedRightOptionId == value) return;
                _selectedRightOptionId = value;
                RaisePropertyChanged(nameof(SelectedRightOptionId));
            }
        }
    }

    /// <summary>
    /// View model for a single tile in the Relearn subject-selection grid.
    /// </summary>
    public sealed class RelearnSubjectCardViewModel
    {
        public string SubjectId { get; set; }
        /// <summary>
        /// SubjectInitial trims before taking the first letter, so "  physics" gives "P".
        /// </summary>
        public string SubjectName { get; set; }

        /// <summary>
        /// Uppercase first letter of <see cref="SubjectName"/>, or "?" when the name is blank.
        /// </summary>
        public string SubjectInitial =>
            string.IsNullOrWhiteSpace(SubjectName)
                ? "?"
                : char.ToUpperInvariant(SubjectName.Trim()[0]).ToString();
        public string IconUrl { get; set; }
        public string ChaptersAttemptedText { get; set; }
        public string MistakesText { get; set; }
    }

    /// <summary>
    /// Only the selection notifies; the test's descriptive texts are set once before binding.
    /// </summary>
    public sealed class ChapterTestListItemViewModel : BaseViewModel
    {
        private bool _isSelected;

        public string TestId { get; set; }
        public string TestName { get; set; }
        public string DurationText { get; set; }
        public string QuestionsText { get; set; }
        public string AttemptsText { get; set; }
        public string Description { get; set; }
        public string Instruction { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                RaisePropertyChanged(nameof(IsSelected));
            }
        }
    }

    public sealed class TestQuestionItemViewModel : BaseViewModel
    {
        private string _selectedOption;

        public string ResponseId { get; set; }

        public string QuestionId { get; set; }
        public string QuestionText { get; set; }
        public int QuestionNumber { get; set; }
        public string OptionA { get; set; }
        public string OptionB { get; set; }
        public string OptionC { get; set; }
        public string OptionD { get; set; }

        /// <summary>
        /// Whether this question has an OptionC value — "0" or empty means it's a
        /// reduced 2-option question that should show just A/B instead of A/B/C/D.
        /// </summary>
        public bool HasOptionC => !string.IsNullOrWhiteSpace(OptionC) && OptionC != "0";

        /// <summary>Whether this question has an OptionD value — same "0"/empty check as OptionC.</summary>
        public bool HasOptionD => !string.IsNullOrWhiteSpace(OptionD) && OptionD != "0";
        /// <summary>
        /// This class never compares CorrectOption with SelectedOption; both are plain strings held
        /// side by side.
        /// </summary>
        public string CorrectOption { get; set; }

        public string SelectedOption
        {
            get => _selectedOption;
            set
            {
                if (_selectedOption == value) return;
                _selectedOption = value;
                RaisePropertyChanged(nameof(SelectedOption));
                // IsAnswered is derived from the selection, so it is raised here; setting the
                // selection back to null or whitespace turns it false again.
                RaisePropertyChanged(nameof(IsAnswered));
            }
        }

        /// <summary>
        /// True when <see cref="SelectedOption"/> holds a non-empty value, i.e. the user has answered
        /// this question.
        /// </summary>
        public bool IsAnswered => !string.IsNullOrWhiteSpace(_selectedOption);
    }

    /// <summary>
    /// IsRemoving is the only value on a bookmark row that notifies after binding.
    /// </summary>
    public sealed class BookmarkItemViewModel : BaseViewModel
    {
        private bool _isRemoving;

        public string ChapterId { get; set; }
        public string ChapterName { get; set; }
        public string SubjectName { get; set; }
        public string TopicId { get; set; }
        public string TopicName { get; set; }

        public bool IsRemoving
        {
            get => _isRemoving;
            set
            {
                if (_isRemoving == value) return;
                _isRemoving = value;
                RaisePropertyChanged(nameof(IsRemoving));
            }
        }
    }

    /// <summary>
    /// Prices and durations arrive as display text; no amounts are held as numbers.
    /// </summary>
    public sealed class SubscriptionPlanViewModel
    {
        public string PlanId { get; set; }
        public string PlanName { get; set; }
        public string PriceText { get; set; }
        public string DurationText { get; set; }
        public string Description { get; set; }
        public bool IsPopular { get; set; }
    }

    /// <summary>
    /// IsAnswerChecked and IsCurrent notify, but QuestionType is a plain property, so the Is* flags
    /// do not refresh if the type changes after binding.
    /// </summary>
    public sealed class QuizQuestionViewModel : BaseViewModel
    {
        private bool _isAnswerChecked;
        private bool _isCurrent;

        public string QuestionId { get; set; }
        public string QuestionText { get; set; }
        public string QuestionType { get; set; }
        public int QuestionNumber { get; set; }
        public string CorrectAnswerId { get; set; }
        public bool IsAnswerChecked
        {
            get => _isAnswerChecked;
            set
            {
                if (_isAnswerChecked == value) return;
                _isAnswerChecked = value;
                RaisePropertyChanged(nameof(IsAnswerChecked));
            }
        }

        public bool IsCurrent
        {
            get => _isCurrent;
            set
            {
                if (_isCurrent == value) return;
                _isCurrent = value;
                RaisePropertyChanged(nameof(IsCurrent));
            }
        }

        public ObservableCollection<QuizAnswerOptionViewModel> Options { get; set; }
        public ObservableCollection<QuizMatchPairViewModel> MatchPairs { get; set; }
        /// <summary>
        /// The type strings are compared exactly and case-sensitively. A fill-in-the-blank question
        /// is answered by picking one of its options; any other value makes every Is* flag false,
        /// and GetAnswer then returns null.
        /// </summary>
        public bool IsMcq => QuestionType == "mcq";
        public bool IsTrueFalse => QuestionType == "true_false";
        public bool IsMatch => QuestionType == "match";

        /// <summary>
        /// Builds the answer from the current selection state. For mcq, true_false and
        /// fillintheblank, it returns the OptionId of the first selected option. For match, it
        /// writes each pair that has a chosen right option as "left=right" and joins them with
        /// commas in MatchPairs order. For example, L1 to R2 and L3 to R1, with L2 unanswered,
        /// gives "L1=R2,L3=R1".
        /// </summary>
        public string GetAnswer()
        {
            if (IsMcq || IsTrueFalse || QuestionType == "fillintheblank")
            {
                if (Options == null) return null;
                // Stops at the first selected option, so if several are selected, only the
                // earliest in collection order counts.
                foreach (var opt in Options)
                    if (opt.IsSelected) return opt.OptionId;
                return null;
            }
            if (IsMatch)
            {
                if (MatchPairs == null) return null;
                var pairs = new System.Collections.Generic.List<string>();
                foreach (var pair in MatchPairs)
                    if (!string.IsNullOrWhiteSpace(pair.SelectedRightOptionId))
                        pairs.Add($"{pair.LeftOptionId}={pair.SelectedRightOptionId}");
                // Returns null rather than an empty string when no pair has a selection, matching
                // the unanswered result of the option branch.
                return pairs.Count > 0 ? string.Join(",", pairs) : null;
            }
            return null;
        }
    }

    public sealed class DeviceInfoViewModel : BaseViewModel
    {
        private bool _isRemoving;

        public string Jti { get; set; }
        public string DeviceLabel { get; set; }
        public string DeviceType { get; set; }
        public string LastActiveText { get; set; }
        /// <summary>
        /// LastActiveAtUtc is kept beside the preformatted LastActiveText, and this class does not
        /// derive one from the other.
        /// </summary>
        public DateTime? LastActiveAtUtc { get; set; }
        /// <summary>
        /// IsCurrent is a plain property, so it must be set before binding; RemoveButtonText reads
        /// it, but a change to it is never announced.
        /// </summary>
        public bool IsCurrent { get; set; }

        public bool IsRemoving
        {
            get => _isRemoving;
            set
            {
                if (_isRemoving == value) return;
                _isRemoving = value;
                RaisePropertyChanged(nameof(IsRemoving));
                // CanRemove and RemoveButtonText both derive from the removing flag, so all three
                // names are raised together.
                RaisePropertyChanged(nameof(CanRemove));
                RaisePropertyChanged(nameof(RemoveButtonText));
            }
        }

        public bool CanRemove => !_isRemoving;

        /// <summary>
        /// Picks one of four texts, first by IsCurrent and then by the removing flag: the current
        /// device shows "Logout" or "Logging out...", and any other device shows "Remove" or
        /// "Removing...".
        /// </summary>
        public string RemoveButtonText => IsCurrent
            ? (_isRemoving ? "Logging out..." : "Logout")
            : (_isRemoving ? "Removing..." : "Remove");
    }

    /// <summary>
    /// One help tile, holding a title, a pack URI to its icon and the command run when the tile is
    /// chosen.
    /// </summary>
    public class HelpItemViewModel
    {
        public string Title { get; set; }
        public string IconImagePath { get; set; }
        public System.Windows.Input.ICommand Command { get; set; }
    }

    public class FaqViewModel : BaseViewModel
    {
        private bool _isExpanded;

        public string Question { get; set; }
        public string Answer { get; set; }

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded == value) return;
                _isExpanded = value;
                RaisePropertyChanged(nameof(IsExpanded));
            }
        }
    }

    /// <summary>
    /// Holds the help screen's state: the action tiles, the FAQ list, a contact dialog showing one
    /// copyable value, and a counselling request form. The view binds to the dialog and form
    /// visibility flags, and the commands only set those flags and fill the fields.
    /// </summary>
    public class HelpViewModel : BaseViewModel
    {
        private bool _isLoading;
        private string _contactDialogTitle;
        private string _contactDialogLabel;
        private string _contactDialogValue;
        private bool _isContactDialogOpen;
        private bool _isCounsellingFormOpen;
        private string _counsellingName;
        private string _counsellingMobile;
        private string _counsellingMessage;
        private bool _isCounsellingBusy;
        private string _counsellingStatusMessage;

        /// <summary>
        /// Both collections are created once in the constructor and never replaced, so bindings
        /// keep the same instances; UpdateFaqs changes Faqs in place.
        /// </summary>
        public ObservableCollection<HelpItemViewModel> HelpItems { get; }
        public ObservableCollection<FaqViewModel> Faqs { get; }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading == value) return;
                _isLoading = value;
                RaisePropertyChanged(nameof(IsLoading));
            }
        }

        public bool IsContactDialogOpen
        {
            get => _isContactDialogOpen;
            set
            {
                if (_isContactDialogOpen == value) return;
                _isContactDialogOpen = value;
                RaisePropertyChanged(nameof(IsContactDialogOpen));
            }
        }

        public string ContactDialogTitle
        {
            get => _contactDialogTitle;
            set
            {
                if (_contactDialogTitle == value) return;
                _contactDialogTitle = value;
                RaisePropertyChanged(nameof(ContactDialogTitle));
            }
        }

        public string ContactDialogLabel
        {
            get => _contactDialogLabel;
            set
            {
                if (_contactDialogLabel == value) return;
                _contactDialogLabel = value;
                RaisePropertyChanged(nameof(ContactDialogLabel));
            }
        }

        public string ContactDialogValue
        {
            get => _contactDialogValue;
            set
            {
                if (_contactDialogValue == value) return;
                _contactDialogValue = value;
                RaisePropertyChanged(nameof(ContactDialogValue));
            }
        }

        public System.Windows.Input.ICommand CopyToClipboardCommand { get; }
        public System.Windows.Input.ICommand CloseDialogCommand { get; }
        public System.Windows.Input.ICommand SubmitCounsellingCommand { get; }
        public System.Windows.Input.ICommand CloseCounsellingFormCommand { get; }

        public bool IsCounsellingFormOpen
        {
            get => _isCounsellingFormOpen;
            set
            {
                if (_isCounsellingFormOpen == value) return;
                _isCounsellingFormOpen = value;
                RaisePropertyChanged(nameof(IsCounsellingFormOpen));
            }
        }

        public string CounsellingName
        {
            get => _counsellingName;
            set
            {
                if (_counsellingName == value) return;
                _counsellingName = value;
                RaisePropertyChanged(nameof(CounsellingName));
            }
        }

        public string CounsellingMobile
        {
            get => _counsellingMobile;
            set
            {
                if (_counsellingMobile == value) return;
                _counsellingMobile = value;
                RaisePropertyChanged(nameof(CounsellingMobile));
            }
        }

        public string CounsellingMessage
        {
            get => _counsellingMessage;
            set
            {
                if (_counsellingMessage == value) return;
                _counsellingMessage = value;
                RaisePropertyChanged(nameof(CounsellingMessage));
            }
        }

        public bool IsCounsellingBusy
        {
            get => _isCounsellingBusy;
            set
            {
                if (_isCounsellingBusy == value) return;
                _isCounsellingBusy = value;
                RaisePropertyChanged(nameof(IsCounsellingBusy));
            }
        }

        public string CounsellingStatusMessage
        {
            get => _counsellingStatusMessage;
            set
            {
                if (_counsellingStatusMessage == value) return;
                _counsellingStatusMessage = value;
                RaisePropertyChanged(nameof(CounsellingStatusMessage));
            }
        }

        /// <summary>
        /// The host supplies this through SetSubmitCallback. Until then it is null, and every
        /// submission reports failure without throwing.
        /// </summary>
        private Func<CounsellingRequestDto, System.Threading.Tasks.Task<bool>> _submitCallback;

        public void SetSubmitCallback(Func<CounsellingRequestDto, System.Threading.Tasks.Task<bool>> callback)
        {
            // Replaces any earlier callback; passing null puts the form back into the state where
            // every submission fails.
            _submitCallback = callback;
        }

        public HelpViewModel()
        {
            // The collections must exist before InitializeHelpItems and LoadFaqs run below, since
            // both add to them.
            HelpItems = new ObservableCollection<HelpItemViewModel>();
            Faqs = new ObservableCollection<FaqViewModel>();

            CopyToClipboardCommand = new RelayCommand(_ => CopyToClipboard());
            CloseDialogCommand = new RelayCommand(_ => IsContactDialogOpen = false);
            // The async void method returns to the command at its first await; the busy flag
            // inside it is what blocks a second submission.
            SubmitCounsellingCommand = new RelayCommand(_ => SubmitCounsellingAsync());
            // Closing also clears the status text, so reopening the form does not show the last
            // result.
            CloseCounsellingFormCommand = new RelayCommand(_ => { IsCounsellingFormOpen = false; CounsellingStatusMessage = string.Empty; });

            InitializeHelpItems();
            LoadFaqs();
        }

        private void InitializeHelpItems()
        {
            // Each tile captures its target inside the command lambda. Two tiles open the contact
            // dialog with their own title, label and value, one launches WhatsApp, and one opens
            // the counselling form.
            HelpItems.Add(new HelpItemViewModel
            {
                Title = "WhatsApp with QuameTec Team",
                IconImagePath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Help/Whatsapp.png",
                Command = new RelayCommand(_ => LaunchWhatsApp("+910000000001"))
            });

            HelpItems.Add(new HelpItemViewModel
            {
                Title = "Call and Discuss the problem",
                IconImagePath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Help/Call.png",
                Command = new RelayCommand(_ => ShowContactDialog("Call Us", "Phone Number", "+910000000002"))
            });

            HelpItems.Add(new HelpItemViewModel
            {
                Title = "Send us an email",
                IconImagePath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Help/Email.png",
                Command = new RelayCommand(_ => ShowContactDialog("Email Us", "Email Address", "support@quametec.example"))
            });

            HelpItems.Add(new HelpItemViewModel
            {
                Title = "Book a Free Counselling and Demo",
                IconImagePath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Help/Calendar.png",
                Command = new RelayCommand(_ => ShowCounsellingDialog())
            });
        }

        private void LoadFaqs()
        {
            // LoadFaqs runs synchronously, so IsLoading is true only while this method runs and is
            // false again before the constructor returns.
            IsLoading = true;

            Faqs.Add(new FaqViewModel
            {
                Question = "How Can I Subscribe / Buy Products On QuameTec Website and App?",
                Answer = "Visit quametec.example, select your class and subject, then choose a plan and complete payment via UPI, card, or net banking."
            });

            Faqs.Add(new FaqViewModel
            {
                Question = "What Are The Payment Modes do you Accept?",
                Answer = "We accept UPI, credit/debit cards, net banking, and wallets."
            });

            Faqs.Add(new FaqViewModel
            {
                Question = "Can I Get A Refund For Cancellation?",
                Answer = "Refunds are processed within 7 working days for eligible cancellations. Contact support for assistance."
            });

            Faqs.Add(new FaqViewModel
            {
                Question = "Do You Accept Monthly or Quarterly Payments?",
                Answer = "Yes, we offer monthly, quarterly, and annual subscription plans."
            });

            Faqs.Add(new FaqViewModel
            {
                Question = "Do We Have To Pay Any Additional Charges Other Than The Price Mentioned Online?",
                Answer = "No hidden charges. The price shown at checkout is the final amount."
            });

            IsLoading = false;
        }

        /// <summary>
        /// Replaces the built-in FAQs with the given ones; null or an empty sequence leaves the
        /// current list untouched.
        /// </summary>
        public void UpdateFaqs(System.Collections.Generic.IEnumerable<FaqViewModel> apiFaqs)
        {
            if (apiFaqs is null) return;
            // Copies the sequence first, so it is enumerated only once and its count is known
            // before Clear. This way an empty input cannot wipe the existing list.
            var faqList = new System.Collections.Generic.List<FaqViewModel>(apiFaqs);
            if (faqList.Count == 0) return;
            // Clears and refills in place rather than swapping the collection, so bindings to Faqs
            // stay attached; each Add raises its own collection change.
            Faqs.Clear();
            foreach (var faq in faqList)
                Faqs.Add(faq);
        }

        private void LaunchWhatsApp(string phoneNumber)
        {
            try
            {
                // Only the message text is escaped. The number loses its plus sign because a wa.me
                // link takes the international number as digits only.
                var message = Uri.EscapeDataString("Hi, I need help with QuameTec app");
                var url = $"https://wa.me/{phoneNumber.Replace("+", "")}?text={message}";
                // UseShellExecute lets the shell open the https URL with the default handler; any
                // failure to start it is shown in an error box instead of propagating.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Unable to open WhatsApp: {ex.Message}", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        private void ShowContactDialog(string title, string label, string value)
        {
            // The fields are filled before IsContactDialogOpen is set, so the dialog never opens
            // showing the previous contact's values.
            ContactDialogTitle = title;
            ContactDialogLabel = label;
            ContactDialogValue = value;
            IsContactDialogOpen = true;
        }

        private void ShowCounsellingDialog()
        {
            // Clears any earlier input and status before opening, so each visit starts with an
            // empty form.
            CounsellingName = string.Empty;
            CounsellingMobile = string.Empty;
            CounsellingMessage = string.Empty;
            CounsellingStatusMessage = string.Empty;
            IsCounsellingFormOpen = true;
        }

        /// <summary>
        /// Nothing awaits this method, so it handles errors itself: the catch turns any exception
        /// from building the request or from the callback into a status message, and finally always
        /// clears the busy flag.
        /// </summary>
        private async void SubmitCounsellingAsync()
        {
            // Rejects a submit while another is in flight. The flag is set before the first await,
            // so a quick double click on the UI thread cannot start two requests.
            if (IsCounsellingBusy) return;

            // Name and mobile are required. The message is optional and may be null, so it is
            // trimmed through a null-conditional below.
            if (string.IsNullOrWhiteSpace(CounsellingName) || string.IsNullOrWhiteSpace(CounsellingMobile))
            {
                CounsellingStatusMessage = "Please enter your name and mobile number.";
                return;
            }

            IsCounsellingBusy = true;
            CounsellingStatusMessage = "Submitting...";

            try
            {
                var request = new CounsellingRequestDto
                {
                    Name = CounsellingName.Trim(),
                    Mobile = CounsellingMobile.Trim(),
                    Message = CounsellingMessage?.Trim() ?? string.Empty
                };

                // With no callback set, ok stays false and the failure message is shown.
                bool ok = false;
                if (_submitCallback != null)
                    ok = await _submitCallback(request).ConfigureAwait(true);

                // On success the inputs are cleared but the form stays open, showing the thank-you
                // text until it is closed.
                if (ok)
                {
                    CounsellingStatusMessage = "Thank you! Our team will contact you shortly.";
                    CounsellingName = string.Empty;
                    CounsellingMobile = string.Empty;
                    CounsellingMessage = string.Empty;
                }
                else
                {
                    CounsellingStatusMessage = "Submission failed. Please try again or contact us directly.";
                }
            }
            catch
            {
                // The exception itself is discarded, and the user sees only a generic message.
                CounsellingStatusMessage = "An error occurred. Please try again.";
            }
            finally
            {
                IsCounsellingBusy = false;
            }
        }

        /// <summary>
        /// Copies whatever the contact dialog currently shows. Any exception from the clipboard
        /// call skips the success box and is reported in an error box instead.
        /// </summary>
        private void CopyToClipboard()
        {
            try
            {
                System.Windows.Clipboard.SetText(ContactDialogValue);
                System.Windows.MessageBox.Show("Copied to clipboard", "Success", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Failed to copy: {ex.Message}", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
    }
}
