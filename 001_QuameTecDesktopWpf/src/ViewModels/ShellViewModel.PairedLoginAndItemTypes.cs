/*
 * Holds the paired-device auto-login step of the shell view model together with small helper types
 * used by its views: a stream request for offline playback, a delegate-based command, and view
 * models for sidebar items, package selection, dashboard cards, lesson progress, exam papers and
 * library books. Auto-login asks the paired master device for its session, rediscovers the master
 * and retries once on failure, then stores the session locally as an offline credential. In the
 * package picker, each subject's selection change is pushed up to its group so the group's "all
 * selected" and "any selected" bindings are re-read.
 */
using System;
using System.IO;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using DrawingColor = System.Drawing.Color;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Application.Services;
using LibVLCSharp.Shared;
using QuameTec.Desktop.Wpf.Views;
using QuameTec.Domain.Enums;
using QuameTec.Infrastructure.Offline;

namespace QuameTec.Desktop.Wpf.ViewModels
{
    public sealed partial class ShellViewModel : BaseViewModel
    {
        private enum LoginFlowKind
        {
            OnlineLogin,
            MasterModeOffline,
            FieldInstallTechnician,
            FieldInstallEndUser
        }

        /// <summary>
        /// Returns false without side effects when a service is missing, no master IP is configured
        /// or the stored token cannot be decrypted. The session is saved, signed and applied to the
        /// dashboard only after a valid session with a user id has been obtained.
        /// ConfigureAwait(true) resumes on the captured context, so ProfileName and the later steps
        /// run there.
        /// </summary>
        private async Task<bool> TryAutoLoginPairedDeviceAsync()
        {
            if (_pairingDiscoveryService == null || _pairingConfigurationService == null || _offlineCredentialStore == null)
            {
                return false;
            }

            var pairingConfiguration = _pairingConfigurationService.GetConfiguration();
            string accessToken;
            if (string.IsNullOrWhiteSpace(pairingConfiguration.MasterIpAddress)
                || !_pairingConfigurationService.TryGetDecryptedToken(out accessToken))
            {
                return false;
            }

            AuthResultDto masterResult = await _pairingDiscoveryService.FetchMasterSessionAsync(pairingConfiguration, accessToken).ConfigureAwait(true);
            // A reply counts as usable only if it succeeded and carries a session with a non-blank
            // UserId; anything else triggers one rediscovery attempt.
            if (masterResult == null || !masterResult.IsSuccess || masterResult.Session == null || string.IsNullOrWhiteSpace(masterResult.Session.UserId))
            {
                bool recovered = await TryRediscoverMasterAsync(pairingConfiguration).ConfigureAwait(true);
                if (!recovered)
                {
                    return false;
                }

                // The same configuration object and token are passed again. There is at most one
                // retry, and a second failure ends the attempt with false.
                masterResult = await _pairingDiscoveryService.FetchMasterSessionAsync(pairingConfiguration, accessToken).ConfigureAwait(true);
                if (masterResult == null || !masterResult.IsSuccess || masterResult.Session == null || string.IsNullOrWhiteSpace(masterResult.Session.UserId))
                {
                    return false;
                }
            }

            // Synthetic token for local offline operations, not the master's token.
            masterResult.AccessToken = "paired-offline-" + Guid.NewGuid().ToString("N");
            // Signing happens after the token is replaced, so the stored credential carries the
            // synthetic token, and the save is stamped with UTC time.
            SignOfflineIdentity(masterResult.Session);
            _offlineCredentialStore.Save(masterResult, DateTime.UtcNow);
            ClearDeviceRevokedMarker();
            // The display name wins; a blank or whitespace display name falls back to the mobile
            // number.
            ProfileName = NormalizeDashboardProfileName(
                !string.IsNullOrWhiteSpace(masterResult.Session.DisplayName)
                    ? masterResult.Session.DisplayName
                    : masterResult.Session.MobileNumber);
            ResolveWatermarkPhone(masterResult.Session.MobileNumber);
            await RefreshOfflineLicenseEntitlementsAsync(masterResult.Session.UserId).ConfigureAwait(true);
            return true;
        }
    }

    /// <summary>
    /// Carries an already open stream plus a factory for producing fresh ones. The IsPairedSource
    /// flag marks streams that come from a paired source.
    /// </summary>
    public sealed class OfflineStreamRequest
    {
        public Stream InitialStream { get; private set; }
        public Func<Stream> CreateStream { get; private set; }
        public bool IsPairedSource { get; private set; }

        /// <summary>
        /// Shorthand for a request that is not from a paired source.
        /// </summary>
        public OfflineStreamRequest(Stream initialStream, Func<Stream> createStream)
            : this(initialStream, createStream, isPairedSource: false)
        {
        }

        /// <summary>
        /// Throws ArgumentNullException when either the stream or the factory is null, so a
        /// constructed request always has both.
        /// </summary>
        public OfflineStreamRequest(Stream initialStream, Func<Stream> createStream, bool isPairedSource)
        {
            IsPairedSource = isPairedSource;
            if (initialStream == null)
            {
                throw new ArgumentNullException("initialStream");
            }

            if (createStream == null)
            {
                throw new ArgumentNullException("createStream");
            }

            InitialStream = initialStream;
            CreateStream = createStream;
        }
    }

    /// <summary>
    /// Wraps delegates as a WPF command.
    /// </summary>
    public sealed class RelayCommand : System.Windows.Input.ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// The event is never raised automatically; callers must invoke RaiseCanExecuteChanged when
        /// the predicate's inputs change, or bound controls keep a stale enabled state.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // With no predicate the command is always executable.
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        public void RaiseCanExecuteChanged()
        {
            if (CanExecuteChanged != null)
            {
                CanExecuteChanged(this, EventArgs.Empty);
            }
        }
    }

    public sealed class SidebarNavigationItemViewModel : BaseViewModel
    {
        private bool _isSelected;

        public string Title { get; set; }
        public string IconText { get; set; }
        public string IconPath { get; set; }
        public AppSection Section { get; set; }

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }

            set
            {
                // The equality check prevents redundant change notifications when the same value
                // is assigned again.
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                RaisePropertyChanged("IsSelected");
            }
        }
    }

    public sealed class SelectablePackageViewModel : BaseViewModel
    {
        private bool _isSelected;

        public string PackageId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public bool HasDescription { get { return !string.IsNullOrWhiteSpace(Description); } }
        public string Board { get; set; }
        public string Medium { get; set; }
        public string Standard { get; set; }
        public string Subject { get; set; }

        /// <summary>
        /// Back-reference set by whoever builds the group; without it, selection changes do not
        /// refresh the group's aggregate properties.
        /// </summary>
        public PackageGroupViewModel ParentGroup { get; set; }

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }

            set
            {
                if (_isSelected == value)
                    return;

                _isSelected = value;
                RaisePropertyChanged("IsSelected");
                // Setting a subject here makes its group re-raise IsAllSelected and
                // HasAnySubjectSelected, keeping the group checkbox in step with individual
                // toggles.
                if (ParentGroup != null)
                    ParentGroup.RaiseIsAllSelectedChanged();
            }
        }
    }

    /// <summary>
    /// Groups the selectable subjects of one package group and exposes aggregate selection state
    /// over them.
    /// </summary>
    public sealed class PackageGroupViewModel : BaseViewModel
    {
        public PackageGroupViewModel()
        {
            Subjects = new ObservableCollection<SelectablePackageViewModel>();
        }

        public string GroupLabel { get; set; }
        public string BoardMediumGroupKey { get; set; }
        public string GroupColorHex { get; set; }
        public int StandardSortIndex { get; set; }
        public string Board { get; set; }
        public string Standard { get; set; }
        public string Medium { get; set; }
        public ObservableCollection<SelectablePackageViewModel> Subjects { get; private set; }

        public bool IsAllSelected
        {
            // An empty group reports false, since All would otherwise return true for no subjects.
            get { return Subjects.Count > 0 && Subjects.All(subject => subject.IsSelected); }
            set
            {
                // Each subject's setter notifies this group again when its ParentGroup points
                // here. The explicit raise below still covers subjects whose value was unchanged
                // or that have no parent.
                foreach (var subject in Subjects)
                {
                    subject.IsSelected = value;
                }

                RaisePropertyChanged("IsAllSelected");
            }
        }

        /// <summary>
        /// Computed on each read, so it changes only through the notification raised in
        /// RaiseIsAllSelectedChanged.
        /// </summary>
        public bool HasAnySubjectSelected
        {
            get { return Subjects.Any(subject => subject.IsSelected); }
        }

        public void RaiseIsAllSelectedChanged()
        {
            RaisePropertyChanged("IsAllSelected");
            RaisePropertyChanged("HasAnySubjectSelected");
        }
    }

    public sealed class PackagePickerRowViewModel : BaseViewModel
    {
        private PackageGroupViewModel _selectedGroup;

        public PackageGroupViewModel SelectedGroup
        {
            get { return _selectedGroup; }
            set
            {
                // Reference comparison, so only assigning a different group instance raises
                // SelectedGroup.
                if (ReferenceEquals(_selectedGroup, value))
                    return;

                _selectedGroup = value;
                RaisePropertyChanged("SelectedGroup");
            }
        }
    }

    public sealed class DashboardMetricCardViewModel
    {
        public string Accent { get; set; }
        public string Value { get; set; }
        public string Label { get; set; }
        public string IconPath { get; set; }
    }

    public sealed class DashboardActionCardViewModel
    {
        public string Accent { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string IconPath { get; set; }
    }

    public sealed class LessonProgressCardViewModel : BaseViewModel
    {
        private string _subject;

        public string Subject
        {
            get { return _subject; }
            set
            {
                if (_subject == value)
                    return;

                _subject = value;
                RaisePropertyChanged("Subject");
                // SubjectInitial is derived from Subject, so it is announced alongside it.
                RaisePropertyChanged("SubjectInitial");
            }
        }

        public string ProgressText { get; set; }
        public string CompletedText { get; set; }
        public double ProgressValue { get; set; }
        public string IconUrl { get; set; }

        /// <summary>
        /// Null, empty or whitespace subjects show "?". Otherwise the first non-space character is
        /// upper-cased invariantly, e.g. "  maths" gives "M".
        /// </summary>
        public string SubjectInitial
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_subject))
                    return "?";

                return char.ToUpperInvariant(_subject.Trim()[0]).ToString();
            }
        }
    }

    public sealed class ExamPaperCardViewModel
    {
        public string PaperId { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string ViewsText { get; set; }
        public string PrimaryActionText { get; set; }
        public string SecondaryActionText { get; set; }
        public string QuestionPdfUrl { get; set; }
        public string AnswerPdfUrl { get; set; }
    }

    public sealed class LibraryBookCardViewModel
    {
        public string BookTitle { get; set; }
        public string Subject { get; set; }
        public string ThumbnailUrl { get; set; }
        public string PdfUrl { get; set; }
    }
}
