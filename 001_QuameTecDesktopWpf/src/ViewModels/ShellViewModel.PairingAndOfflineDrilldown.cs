/*
 * Drives two parts of the shell view model: pairing this desktop with a LAN Master, and the
 * drill-down through the offline library (package, standard, subject, topic, then lessons).
 * Pairing starts a command listener, asks the Master for approval, saves the returned settings and
 * token, switches the content source to PairedLan, and then picks a screen and status message
 * based on the offline credential state. Each drill-down selection clears every deeper level and
 * calls RefreshOfflineDrilldown, which rebuilds the option lists and lessons from
 * OfflineLibraryItems. The watermark checks decide whether playback may start, trying stored phone
 * numbers in a fixed order before falling back to a user prompt.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Domain.Enums;
using QuameTec.Infrastructure.Diagnostics;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace QuameTec.Desktop.Wpf.ViewModels
{
    public sealed partial class ShellViewModel : BaseViewModel
    {
        /// <summary>
        /// Pairs with one discovered Master. IsPairingConnectBusy is held true for the whole
        /// attempt, and every outcome, including a thrown exception, ends up as text in
        /// PairingStatusMessage rather than being rethrown.
        /// </summary>
        private async System.Threading.Tasks.Task RequestPairingAsync(DiscoveredMasterDto master)
        {
            // Returns quietly without a message when the Master or either pairing service is
            // missing.
            if (master == null || _pairingDiscoveryService == null || _pairingConfigurationService == null) return;
            IsPairingConnectBusy = true;
            PairingStatusMessage = "Waiting for approval on '" + master.DeviceName + "'...";
            try
            {
                // The listener is started before the request so its port can be sent to the
                // Master, and the revoke and went-offline callbacks are attached to it. A port of
                // 0 is sent when no listener exists.
                int commandPort = _pairedClientCommandListener != null
                    ? _pairedClientCommandListener.Start(HandlePairedSessionRevoked, HandleMasterWentOffline)
                    : 0;

                PairingConfigurationDto config = _pairingConfigurationService.GetConfiguration();
                PairingResultDto result = await _pairingDiscoveryService.RequestPairingAsync(
                    master, config.ClientId, System.Environment.MachineName, commandPort).ConfigureAwait(true);
                // On a decline nothing is saved and the content source mode is left unchanged.
                if (!result.Approved)
                {
                    PairingStatusMessage = result.Reason ?? "The Master declined the pairing request.";
                    return;
                }

                // The address and port come from the discovered Master, but a device name returned
                // by the Master takes precedence over the discovered one.
                config.MasterIpAddress = master.IpAddress;
                config.Port = master.Port;
                config.MasterDeviceName = string.IsNullOrWhiteSpace(result.DeviceName) ? master.DeviceName : result.DeviceName;
                // A blank request code in the result leaves any previously saved code in place; a
                // non-blank one is trimmed before it is stored.
                if (!string.IsNullOrWhiteSpace(result.MasterRequestCode))
                {
                    config.MasterRequestCode = result.MasterRequestCode.Trim();
                }

                // The settings and token are saved before the mode switch, so they stay saved even
                // if a later step throws into the catch.
                _pairingConfigurationService.SaveConfiguration(config, result.Token);
                ClearDeviceRevokedMarker(); // explicit new pairing grant
                // The mode is switched before it is persisted, so a failing switch throws into the
                // catch without recording PairedLan as the saved choice.
                await SelectContentSourceModeAsync(ContentSourceMode.PairedLan).ConfigureAwait(true);
                PersistSourceChoice(ContentSourceMode.PairedLan);

                IsOfflineSourceSetupVisible = false;
                // After pairing, an already valid offline credential means the user only needs
                // entitlements refreshed. Otherwise the paired device tries an auto-login, and if
                // that also fails, pairing stays in place and only the message asks for the
                // Master's own Offline Login to be completed.
                AuthResultDto stored = _offlineCredentialStore?.Load();
                if (IsValidOfflineCredential(stored))
                {
                    PairingStatusMessage = "Paired - now streaming from '" + config.MasterDeviceName + "'.";
                    await RefreshEntitlementsForCurrentUserAsync().ConfigureAwait(true);
                }
                else if (await TryAutoLoginPairedDeviceAsync().ConfigureAwait(true))
                {
                    // A successful auto-login clears the lockout flag and moves straight to the
                    // offline library screen.
                    IsDeviceLockedOut = false;
                    SetCurrentScreen(AuthScreen.OfflineLibrary);
                    PairingStatusMessage = "Paired - now streaming from '" + config.MasterDeviceName + "'.";
                }
                else
                {
                    PairingStatusMessage = "Paired with '" + config.MasterDeviceName + "', but it hasn't completed its own Offline Login yet - ask its operator to verify their mobile number on that device first, then try again.";
                }
            }
            catch (System.Exception ex)
            {
                // Catches failures from any step, including the listener start and the mode
                // switch, and shows only the exception message.
                PairingStatusMessage = "Pairing request failed: " + ex.Message;
            }
            finally
            {
                IsPairingConnectBusy = false;
            }
        }

        /// <summary>
        /// Probes a typed host name or IP address and, if a Master answers, runs the normal pairing
        /// request against it.
        /// </summary>
        private async System.Threading.Tasks.Task ApplyManualPairingHostAsync()
        {
            string input = (PairingManualHostOrIp ?? string.Empty).Trim();
            // Blank or whitespace-only input does nothing and shows no message.
            if (input.Length == 0 || _pairingDiscoveryService == null) return;

            IsPairingConnectBusy = true;
            PairingStatusMessage = "Looking for a Master at '" + input + "'...";
            try
            {
                // A null result means nothing answered as a Master at that address. An exception
                // from the probe is not caught here and propagates to the caller once the finally
                // block has run.
                DiscoveredMasterDto master = await _pairingDiscoveryService.ProbeHostAsync(input).ConfigureAwait(true);
                if (master == null)
                {
                    PairingStatusMessage = "No QuameTec Master found at '" + input + "'. Confirm Master Mode is turned on there and the address is correct.";
                    return;
                }

                await RequestPairingAsync(master).ConfigureAwait(true);
            }
            finally
            {
                // RequestPairingAsync clears the busy flag itself; clearing it here also covers
                // the no-Master return and a probe that throws.
                IsPairingConnectBusy = false;
            }
        }

        /// <summary>
        /// Shows an information dialog, before the level is entered, when the chosen option groups
        /// at least one item whose validity has not started yet. A null option (no label matched)
        /// or an option without such content shows nothing.
        /// </summary>
        private static void ShowUnlockWarningIfLocked(OfflineHierarchyOptionViewModel option)
        {
            if (option == null || !option.HasNotYetValidContent) return;

            // DateTime.MinValue is what BuildHierarchyOptions stores when it has no unlock date,
            // so the dialog falls back to generic wording instead of showing that date. Other
            // dates are converted to local time and formatted with the current culture.
            string unlockDate = option.UnlockDateUtc == DateTime.MinValue
                ? "a later date"
                : option.UnlockDateUtc.ToLocalTime().ToString("d MMMM yyyy");

            MessageBox.Show(
                "Some content here unlocks on " + unlockDate + ". You can browse it now to check it's correct, but video playback stays locked until then.",
                "Content Not Yet Unlocked",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Selecting a package clears the standard, subject and topic, so the next refresh shows
        /// that package's standards rather than stale deeper lists.
        /// </summary>
        private void SelectOfflinePackage(string package)
        {
            if (string.IsNullOrEmpty(package)) return;
            // Options are matched by Label, the same string that the option lists were built from.
            ShowUnlockWarningIfLocked(OfflinePackageOptions.FirstOrDefault(o => o.Label == package));
            OfflineSelectedPackage = package;
            OfflineSelectedStandard = null;
            OfflineSelectedSubject = null;
            OfflineSelectedTopic = null;
            RefreshOfflineDrilldown();
        }

        /// <summary>
        /// Same pattern one level down: keeps the package, clears the subject and topic.
        /// </summary>
        private void SelectOfflineStandard(string standard)
        {
            if (string.IsNullOrEmpty(standard)) return;
            ShowUnlockWarningIfLocked(OfflineStandardOptions.FirstOrDefault(o => o.Label == standard));
            OfflineSelectedStandard = standard;
            OfflineSelectedSubject = null;
            OfflineSelectedTopic = null;
            RefreshOfflineDrilldown();
        }

        /// <summary>
        /// Keeps the package and standard, clears only the topic.
        /// </summary>
        private void SelectOfflineSubject(string subject)
        {
            if (string.IsNullOrEmpty(subject)) return;
            ShowUnlockWarningIfLocked(OfflineSubjectOptions.FirstOrDefault(o => o.Label == subject));
            OfflineSelectedSubject = subject;
            OfflineSelectedTopic = null;
            RefreshOfflineDrilldown();
        }

        /// <summary>
        /// The deepest level; the refresh that follows fills OfflineLessonItems for this topic.
        /// </summary>
        private void SelectOfflineTopic(string topic)
        {
            if (string.IsNullOrEmpty(topic)) return;
            ShowUnlockWarningIfLocked(OfflineTopicOptions.FirstOrDefault(o => o.Label == topic));
            OfflineSelectedTopic = topic;
            RefreshOfflineDrilldown();
        }

        /// <summary>
        /// Clears only the deepest selected level. With nothing selected, it sets the already-null
        /// package again and simply rebuilds the package list.
        /// </summary>
        private void BackOfflineLevel()
        {
            if (OfflineSelectedTopic != null) OfflineSelectedTopic = null;
            else if (OfflineSelectedSubject != null) OfflineSelectedSubject = null;
            else if (OfflineSelectedStandard != null) OfflineSelectedStandard = null;
            else OfflineSelectedPackage = null;
            RefreshOfflineDrilldown();
        }

        /// <summary>
        /// Both grouping and filtering pass values through this method, so blank values group under
        /// UncategorizedHierarchyLabel and can still be selected and matched.
        /// </summary>
        private static string HierarchyLabel(string rawValue)
        {
            return string.IsNullOrWhiteSpace(rawValue) ? UncategorizedHierarchyLabel : rawValue;
        }

        /// <summary>
        /// The board part comes from BoardShortLabel. A blank medium yields the board label alone,
        /// and otherwise the result is the board and medium joined with " - ". Items that are equal
        /// under this label land in the same package.
        /// </summary>
        private static string PackageLabel(OfflineContentItemDto item)
        {
            string board = HierarchyLabel(BoardShortLabel(item.Board));
            string medium = HierarchyLabel(item.Medium);
            return medium == UncategorizedHierarchyLabel ? board : board + " - " + medium;
        }

        /// <summary>
        /// Rebuilds the option list for the first level that has no selection, and empties the
        /// deeper lists. Once a topic is chosen, it fills OfflineLessonItems instead. The
        /// selections are expected to be filled top-down, as the Select methods and
        /// BackOfflineLevel maintain.
        /// </summary>
        private void RefreshOfflineDrilldown()
        {
            // Items whose package is not entitled are left out of every level, not just hidden at
            // the top.
            IEnumerable<OfflineContentItemDto> scoped = OfflineLibraryItems
                .Where(i => IsPackageEntitled(i.PackageId)); // drop out-of-subscription items entirely
            // These filters add up, so scopedList holds only items under every level chosen so
            // far. The topic filter is applied separately, in the final branch.
            if (OfflineSelectedPackage != null) scoped = scoped.Where(i => PackageLabel(i) == OfflineSelectedPackage);
            if (OfflineSelectedStandard != null) scoped = scoped.Where(i => HierarchyLabel(i.Standard) == OfflineSelectedStandard);
            if (OfflineSelectedSubject != null) scoped = scoped.Where(i => HierarchyLabel(i.Subject) == OfflineSelectedSubject);
            // The list is materialised once for building options. The lazy query is reused in the
            // final branch and is enumerated again from OfflineLibraryItems there.
            List<OfflineContentItemDto> scopedList = scoped.ToList();

            // Reset any level that isn't selected yet, so the UI stays empty until you go deep enough.
            if (OfflineSelectedSubject == null) ReplaceItems(OfflineSubjectOptions, new OfflineHierarchyOptionViewModel[0]);
            if (OfflineSelectedStandard == null) ReplaceItems(OfflineStandardOptions, new OfflineHierarchyOptionViewModel[0]);

            if (OfflineSelectedPackage == null)
            {
                // The package level is built from the full entitled library, with board icons
                // taken from the package label.
                ReplaceItems(OfflinePackageOptions, BuildHierarchyOptions(
                    OfflineLibraryItems.Where(i => IsPackageEntitled(i.PackageId)), PackageLabel, BoardIconImagePath));
                ReplaceItems(OfflineLessonItems, new OfflineContentItemDto[0]);
            }
            else if (OfflineSelectedStandard == null)
            {
                ReplaceItems(OfflineStandardOptions, BuildHierarchyOptions(scopedList, i => i.Standard));
                ReplaceItems(OfflineLessonItems, new OfflineContentItemDto[0]);
            }
            else if (OfflineSelectedSubject == null)
            {
                ReplaceItems(OfflineSubjectOptions, BuildHierarchyOptions(scopedList, i => i.Subject, SubjectIconImagePath));
                ReplaceItems(OfflineLessonItems, new OfflineContentItemDto[0]);
            }
            else if (OfflineSelectedTopic == null)
            {
                // Topics are chapters and are the only level ordered and numbered by DisplayOrder.
                ReplaceItems(OfflineTopicOptions, BuildHierarchyOptions(scopedList, i => i.Chapter, null, orderByDisplayOrder: true));
                ReplaceItems(OfflineLessonItems, new OfflineContentItemDto[0]);
            }
            else
            {
                // The final level adds the chapter filter and orders lessons by DisplayOrder.
                scoped = scoped.Where(i => HierarchyLabel(i.Chapter) == OfflineSelectedTopic);
                ReplaceItems(OfflineLessonItems, scoped.OrderBy(i => i.DisplayOrder).ToList());
            }
        }

        /// <summary>
        /// Groups items by the normalised label returned by the selector, producing one option per
        /// label with its item count, the number of distinct standards, and the expiry and unlock
        /// details. It then sorts the options and, at the topic level, numbers them.
        /// </summary>
        private static IList<OfflineHierarchyOptionViewModel> BuildHierarchyOptions(IEnumerable<OfflineContentItemDto> items, Func<OfflineContentItemDto, string> selector, Func<string, string> iconSelector = null, bool orderByDisplayOrder = false)
        {
            // Holds the lowest DisplayOrder for each label. It is filled as a side effect inside
            // Select, which works only because ToList runs the query before Sort reads the
            // dictionary.
            Dictionary<string, int> firstOrder = new Dictionary<string, int>();

            List<OfflineHierarchyOptionViewModel> list = items
                .GroupBy(i => HierarchyLabel(selector(i)))
                .Select(g =>
                {
                    firstOrder[g.Key] = g.Min(i => i.DisplayOrder);
                    // The expiry date shown comes from the first expired item in the group's
                    // order, not from the earliest or latest expiry.
                    var expired = g.FirstOrDefault(i => i.IsExpired);
                    // Picks the earliest ValidFromUtc among items that are not yet valid, so the
                    // warning shows the first unlock date.
                    var notYetValid = g.Where(i => i.IsNotYetValid).OrderBy(i => i.ValidFromUtc).FirstOrDefault();
                    return new OfflineHierarchyOptionViewModel
                    {
                        Label = g.Key,
                        Count = g.Count(),
                        StandardCount = g.Select(i => HierarchyLabel(i.Standard)).Distinct().Count(),
                        HasExpiredContent = expired != null,
                        ExpiryDateUtc = expired != null ? expired.ValidUntilUtc : DateTime.MinValue,
                        HasNotYetValidContent = notYetValid != null,
                        UnlockDateUtc = notYetValid != null ? notYetValid.ValidFromUtc : DateTime.MinValue,
                        IconImagePath = iconSelector != null ? iconSelector(g.Key) : null
                    };
                })
                .ToList();

            // Example at the topic level: chapters with minimum display orders 5 and 2 sort as 2
            // then 5, whatever their labels. Ties, and every other level, fall back to
            // CompareChapterLike.
            list.Sort((a, b) =>
            {
                // At the Topic (chapter) level the display order wins; otherwise
                // labels are ordered by their chapter-like number and letter.
                if (orderByDisplayOrder)
                {
                    int displayOrder = firstOrder[a.Label].CompareTo(firstOrder[b.Label]);
                    if (displayOrder != 0) return displayOrder;
                }
                return CompareChapterLike(a.Label, b.Label);
            });

            if (orderByDisplayOrder)
            {
                // Numbers run 1..n in the sorted order. At other levels Number is not assigned
                // here.
                for (int i = 0; i < list.Count; i++) list[i].Number = i + 1;
            }
            return list;
        }

        /// <summary>
        /// Maps a subject name to a packed icon resource. Devanagari names are checked first, then
        /// a lower-cased English match. The first check that matches wins, so the more specific
        /// checks come before the general ones.
        /// </summary>
        private static string SubjectIconImagePath(string subjectName)
        {
            if (string.IsNullOrWhiteSpace(subjectName) || subjectName == UncategorizedHierarchyLabel)
            {
                return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Sidebar/sb_subjects_icon.png";
            }

            if (subjectName.Contains("इतिहास")) return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/History.png";
            if (subjectName.Contains("नागरिकशास्त्र")) return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/Civics.png";
            if (subjectName.Contains("भूगोल")) return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/Geography.png";
            if (subjectName.Contains("भूमिती")) return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/Geometry.png";
            if (subjectName.Contains("बीजगणित")) return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/Algebra.png";
            if (subjectName.Contains("गणित")) return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/Maths.png";
            if (subjectName.Contains("विज्ञान")) return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/Science.png";
            // This branch picks between the regular EVS icon and the Part II variant depending on
            // the part marker in the name, and it accepts both spacings of that marker.
            if (subjectName.Contains("परिसर") || subjectName.Contains("इयत्ता"))
                return subjectName.Contains("भाग-२") || subjectName.Contains("भाग - २") ? "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/EVS-Part-II.png" : "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/EVS.png";
            if (subjectName.Contains("हिंदी")) return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/Hindi-Composite.png";
            if (subjectName.Contains("संस्कृत")) return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/Sanskrit-Composite.png";
            if (subjectName.Contains("मराठी") || subjectName.Contains("कथाकुंज") || subjectName.Contains("काव्यांगण")) return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/Marathi.png";

            // English matching ignores case. Example: "Social Science" lowers to "social science"
            // and returns the Civics icon before the general science check is reached; "Algebra"
            // is caught before "math".
            string s = subjectName.ToLowerInvariant();
            if (s.Contains("social science") || s.Contains("civics")) return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/Civics.png";
            if (s.Contains("history")) return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/History.png";
            if (s.Contains("geography")) return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/Geography.png";
            if (s.Contains("environmental") || s.StartsWith("evs")) return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/EVS.png";
            if (s.Contains("algebra")) return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/Algebra.png";
            if (s.Contains("geometry")) return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/Geometry.png";
            if (s.Contains("math")) return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/Maths.png";
            if (s.Contains("biology")) return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/Biology.png";
            if (s.Contains("chemistry")) return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/Chemistry.png";
            if (s.Contains("physics")) return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/Physics.png";
            if (s.Contains("science")) return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/Science.png";
            if (s.Contains("english")) return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/English.png";
            if (s.Contains("hindi")) return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/Hindi-Composite.png";
            if (s.Contains("marathi")) return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/Marathi.png";
            if (s.Contains("sanskrit")) return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/Sanskrit-Composite.png";

            // Unmatched names, like blank or uncategorised ones, get the generic sidebar subjects
            // icon.
            return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Sidebar/sb_subjects_icon.png";
        }

        /// <summary>
        /// Picks an icon for a package label by its board prefix, ignoring case. Within MH, the
        /// Marathi, Semi and English checks run in that order; for example "MH - Semi English"
        /// returns the EVS Part II icon because "Semi" is tested before "English".
        /// </summary>
        private static string BoardIconImagePath(string packageLabel)
        {
            if (!string.IsNullOrWhiteSpace(packageLabel))
            {
                if (packageLabel.StartsWith("MH", StringComparison.OrdinalIgnoreCase))
                {
                    if (packageLabel.IndexOf("Marathi", StringComparison.OrdinalIgnoreCase) >= 0) return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/Marathi.png";
                    if (packageLabel.IndexOf("Semi", StringComparison.OrdinalIgnoreCase) >= 0) return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/EVS-Part-II.png";
                    if (packageLabel.IndexOf("English", StringComparison.OrdinalIgnoreCase) >= 0) return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/English.png";
                }
                else if (packageLabel.StartsWith("CBSE", StringComparison.OrdinalIgnoreCase))
                {
                    return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Offline/SubjectIcons/Science.png";
                }
            }
            // An MH label matching none of the three words, any other prefix, and blank labels all
            // get the generic icon returned for a null subject.
            return SubjectIconImagePath(null);
        }

        /// <summary>
        /// Orders labels by the first number found in them, then by the first ASCII letter.
        /// Example: "2" sorts before "10", unlike ordinal string order, and "3A" sorts before "3B".
        /// The letter is the first ASCII letter anywhere in the label, so two labels that begin
        /// with the same word compare equal here.
        /// </summary>
        private static int CompareChapterLike(string a, string b)
        {
            int numberA = ExtractNumber(a);
            int numberB = ExtractNumber(b);
            if (numberA == numberB)
            {
                string letterA = ExtractLetter(a);
                string letterB = ExtractLetter(b);
                return string.CompareOrdinal(letterA, letterB);
            }
            return numberA.CompareTo(numberB);
        }

        /// <summary>
        /// Returns the first run of digits as an int. Labels with no digits, null labels, and digit
        /// runs too long for int.TryParse all get 999999, which sorts them after normally numbered
        /// labels.
        /// </summary>
        private static int ExtractNumber(string text)
        {
            if (text == null) return 999999;
            // Devanagari digits are mapped to ASCII digits first, so numerals in either script
            // sort together.
            string normalized = text.Replace('०', '0').Replace('१', '1').Replace('२', '2').Replace('३', '3')
                .Replace('४', '4').Replace('५', '5').Replace('६', '6').Replace('७', '7').Replace('८', '8').Replace('९', '9');
            Match match = Regex.Match(normalized, "\\d+");
            if (!match.Success) return 999999;
            return int.TryParse(match.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : 999999;
        }

        private static string ExtractLetter(string text)
        {
            if (text == null) return string.Empty;
            // Only ASCII letters count. A label with none returns an empty string, which sorts
            // before any letter.
            Match match = Regex.Match(text, "[A-Za-z]");
            return match.Success ? match.Value : string.Empty;
        }

        /// <summary>
        /// Tries to refill WatermarkPhoneNumber without prompting, logging each step. The order is
        /// the DPAPI session cache, then the online session store, then the offline credential, and
        /// the offline credential is used only if it passes IsOfflineIdentityTrusted. Returns true
        /// at the first source that succeeds.
        /// </summary>
        private bool TryRecoverWatermarkPhoneSilently()
        {
            AppErrorLog.Log("Watermark", "WatermarkPhoneNumber empty - attempting silent recovery.");
            string cachedPhone = ReadPhoneCache();
            if (!string.IsNullOrWhiteSpace(cachedPhone))
            {
                // The cached value is assigned as is, while the other two sources go through
                // ResolveWatermarkPhone.
                WatermarkPhoneNumber = cachedPhone;
                AppErrorLog.Log("Watermark", "Recovered from DPAPI session.cache.");
                return true;
            }
            AppErrorLog.Log("Watermark", "session.cache empty/unreadable (see ReadPhoneCache log line above/below if it threw).");

            AuthResultDto stored = _userSessionStore != null ? _userSessionStore.Load() : null;
            if (stored != null && stored.Session != null && !string.IsNullOrWhiteSpace(stored.Session.MobileNumber))
            {
                // Success is judged by reading WatermarkPhoneNumber again afterwards, since
                // ResolveWatermarkPhone returns nothing to check.
                ResolveWatermarkPhone(stored.Session.MobileNumber);
                if (!string.IsNullOrWhiteSpace(WatermarkPhoneNumber))
                {
                    AppErrorLog.Log("Watermark", "Recovered from the online session store's Session.MobileNumber.");
                    return true;
                }
            }

            AuthResultDto offlineCredential = _offlineCredentialStore != null ? _offlineCredentialStore.Load() : null;
            if (offlineCredential != null && offlineCredential.Session != null
                && !string.IsNullOrWhiteSpace(offlineCredential.Session.MobileNumber)
                && IsOfflineIdentityTrusted(offlineCredential.Session))
            {
                ResolveWatermarkPhone(offlineCredential.Session.MobileNumber);
                if (!string.IsNullOrWhiteSpace(WatermarkPhoneNumber))
                {
                    AppErrorLog.Log("Watermark", "Recovered from the offline credential's trusted Session.MobileNumber.");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Online playback needs OnlineWatermarkPhoneNumber. If it is empty, the number is rebuilt
        /// from the online session store, and if that fails, a warning dialog is shown and false is
        /// returned.
        /// </summary>
        private bool EnsureOnlineWatermarkAvailableOrBlock()
        {
            if (!string.IsNullOrWhiteSpace(OnlineWatermarkPhoneNumber)) return true;

            AuthResultDto stored = _userSessionStore != null ? _userSessionStore.Load() : null;
            string phone = stored != null && stored.Session != null ? stored.Session.MobileNumber : null;
            if (!string.IsNullOrWhiteSpace(phone))
            {
                // The formatted number is kept, so later calls return at the first check without
                // loading the store again.
                OnlineWatermarkPhoneNumber = FormatWatermarkPhone(phone);
                return true;
            }

            MessageBox.Show(
                "Playback is blocked: no verified mobile number is available to watermark this video with.\n\nPlease sign in again to restore it.",
                "Watermark Unavailable",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        /// <summary>
        /// Decides whether offline playback may start. The order is: device revoked blocks
        /// outright, then a request code or an existing phone number allows it, then silent
        /// recovery, and finally a manual prompt.
        /// </summary>
        private bool EnsureWatermarkAvailableOrBlock()
        {
            if (IsDeviceRevoked())
            {
                // Hard stop before any other recovery path: this device's offline licence was
                // explicitly removed, so recovering the phone number from another source must
                // not undo that revocation. Playback stays blocked without a prompt.
                AppErrorLog.Log("Watermark", "Playback blocked - this device's offline licence was explicitly removed (Forced Logout). Re-verify via Offline Login/Field Install to restore access.");
                return false;
            }

            // A non-blank offline watermark request code is enough on its own, and no phone number
            // is needed.
            if (!string.IsNullOrWhiteSpace(GetOfflineWatermarkRequestCode())) return true;
            if (!string.IsNullOrWhiteSpace(WatermarkPhoneNumber)) return true;
            // Recover silently from any number-bearing fallback that still passes its own
            // trust check; the manual-entry prompt below is the last resort.
            if (TryRecoverWatermarkPhoneSilently()) return true;

            // The reason text is extended by exactly one of the branches below and is then used
            // both in the log line and in the prompt.
            string reason = "no cached number is stored on this device "
                + "(App_Data\\session.cache is missing, unreadable, or was DPAPI-encrypted by a different machine - this is expected "
                + "on a device cloned/imaged from another one, since DPAPI keys are machine-specific)";
            // The credential is loaded again so the log can say exactly why it gave no number. The
            // final else branch is reached only by a trusted credential that has a number, which
            // the silent recovery above has already tried.
            AuthResultDto credential = _offlineCredentialStore != null ? _offlineCredentialStore.Load() : null;
            if (credential == null)
            {
                reason += ", and no offline credential file exists at all.";
            }
            else if (credential.Session == null)
            {
                reason += ", and the stored offline credential has no session data.";
            }
            else if (string.IsNullOrWhiteSpace(credential.Session.MobileNumber))
            {
                reason += ", and the stored offline credential's saved session has no mobile number recorded at all "
                    + "(it was likely provisioned without one).";
            }
            else if (!IsOfflineIdentityTrusted(credential.Session))
            {
                reason += ", and the stored offline credential's mobile number failed identity verification (the "
                    + "credential file appears to have been edited outside the app since it was last saved, so its "
                    + "number can't be trusted).";
            }
            else
            {
                ResolveWatermarkPhone(credential.Session.MobileNumber);
                if (!string.IsNullOrWhiteSpace(WatermarkPhoneNumber))
                {
                    AppErrorLog.Log("Watermark", "Recovered from offline credential's Session.MobileNumber.");
                    return true;
                }
                reason += ", and recovering the number from the offline credential unexpectedly failed.";
            }

            // The prompt receives the credential (possibly null) and the reason, and its result
            // decides whether playback proceeds.
            AppErrorLog.Log("Watermark", "Offline credential missing or has no usable MobileNumber (credential present=" + (credential != null) + ", session present=" + (credential != null && credential.Session != null) + "). Reason: " + reason + " Prompting user.");
            return TryRecoverWatermarkPhoneFromUser(credential, reason);
        }
    }
}
