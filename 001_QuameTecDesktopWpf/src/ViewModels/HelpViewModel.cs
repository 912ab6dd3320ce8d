/*
 * Backs a help screen with a fixed list of contact options, a built-in FAQ list and two in-page
 * dialogs: one shows a single contact value, the other collects a counselling request. The
 * constructor creates the commands and then fills HelpItems and Faqs. Each help item's command
 * either opens a chat link through the shell, fills the contact dialog fields, or resets and opens
 * the counselling form. Submitting the form packs the trimmed fields into a CounsellingRequestDto
 * and passes it to the callback set through SetSubmitCallback, and the callback's boolean result
 * picks the status text. UpdateFaqs lets a caller replace the FAQs after construction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using QuameTec.Application.DTOs;

namespace QuameTec.Desktop.Wpf.ViewModels;

/// <summary>
/// Help and FAQ screen ViewModel
/// </summary>
public class HelpViewModel : BaseViewModel
{
    private bool _isLoading;
    private string? _contactDialogTitle;
    private string? _contactDialogLabel;
    private string? _contactDialogValue;
    private bool _isContactDialogOpen;
    private bool _isCounsellingFormOpen;
    private string? _counsellingName;
    private string? _counsellingMobile;
    private string? _counsellingMessage;
    private bool _isCounsellingBusy;
    private string? _counsellingStatusMessage;
    /// <summary>
    /// Supplied from outside; while it is null, every counselling submission ends with the failure
    /// message.
    /// </summary>
    private Func<CounsellingRequestDto, Task<bool>>? _submitCallback;

    /// <summary>
    /// Both collections are created once in the constructor and only changed in place afterwards,
    /// so bindings keep the same instance.
    /// </summary>
    public ObservableCollection<HelpItemViewModel> HelpItems { get; }
    public ObservableCollection<FaqViewModel> Faqs { get; }

    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            // Each setter returns early when the value is unchanged, so change notifications fire
            // only on real changes.
            if (_isLoading == value) return;
            _isLoading = value;
            RaisePropertyChanged();
        }
    }

    public bool IsContactDialogOpen
    {
        get => _isContactDialogOpen;
        set
        {
            if (_isContactDialogOpen == value) return;
            _isContactDialogOpen = value;
            RaisePropertyChanged();
        }
    }

    public string? ContactDialogTitle
    {
        get => _contactDialogTitle;
        set
        {
            if (_contactDialogTitle == value) return;
            _contactDialogTitle = value;
            RaisePropertyChanged();
        }
    }

    public string? ContactDialogLabel
    {
        get => _contactDialogLabel;
        set
        {
            if (_contactDialogLabel == value) return;
            _contactDialogLabel = value;
            RaisePropertyChanged();
        }
    }

    public string? ContactDialogValue
    {
        get => _contactDialogValue;
        set
        {
            if (_contactDialogValue == value) return;
            _contactDialogValue = value;
            RaisePropertyChanged();
        }
    }

    public ICommand CopyToClipboardCommand { get; }
    public ICommand CloseDialogCommand { get; }
    public ICommand SubmitCounsellingCommand { get; }
    public ICommand CloseCounsellingFormCommand { get; }

    public bool IsCounsellingFormOpen
    {
        get => _isCounsellingFormOpen;
        set { if (_isCounsellingFormOpen == value) return; _isCounsellingFormOpen = value; RaisePropertyChanged(); }
    }

    public string? CounsellingName { get => _counsellingName; set { if (_counsellingName == value) return; _counsellingName = value; RaisePropertyChanged(); } }
    public string? CounsellingMobile { get => _counsellingMobile; set { if (_counsellingMobile == value) return; _counsellingMobile = value; RaisePropertyChanged(); } }
    public string? CounsellingMessage { get => _counsellingMessage; set { if (_counsellingMessage == value) return; _counsellingMessage = value; RaisePropertyChanged(); } }
    public bool IsCounsellingBusy { get => _isCounsellingBusy; set { if (_isCounsellingBusy == value) return; _isCounsellingBusy = value; RaisePropertyChanged(); } }
    public string? CounsellingStatusMessage { get => _counsellingStatusMessage; set { if (_counsellingStatusMessage == value) return; _counsellingStatusMessage = value; RaisePropertyChanged(); } }

    /// <summary>
    /// Only the most recent callback is kept; a later call replaces the earlier one.
    /// </summary>
    public void SetSubmitCallback(Func<CounsellingRequestDto, Task<bool>> callback) => _submitCallback = callback;

    public HelpViewModel()
    {
        HelpItems = new ObservableCollection<HelpItemViewModel>();
        Faqs = new ObservableCollection<FaqViewModel>();

        CopyToClipboardCommand = new RelayCommand(_ => CopyToClipboard());
        CloseDialogCommand = new RelayCommand(_ => IsContactDialogOpen = false);
        // The command starts the async void method without awaiting it; repeated clicks are
        // stopped by the IsCounsellingBusy check inside that method.
        SubmitCounsellingCommand = new RelayCommand(_ => SubmitCounsellingAsync());
        // Closing also clears the status text, so the form never reopens showing an old result.
        CloseCounsellingFormCommand = new RelayCommand(_ => { IsCounsellingFormOpen = false; CounsellingStatusMessage = string.Empty; });

        // Help items and FAQs are filled before the constructor returns, so the screen has content
        // even if UpdateFaqs is never called.
        InitializeHelpItems();
        LoadFaqs();
    }

    private void InitializeHelpItems()
    {
        // Items appear in the order they are added: chat, call, email, counselling.
        HelpItems.Add(new HelpItemViewModel
        {
            Title = "WhatsApp with QuameTec Team",
            IconEmoji = "\uD83D\uDCAC",
            Command = new RelayCommand(_ => LaunchWhatsApp("+910000000001"))
        });

        // The call and email items launch nothing; they only show the value in the contact dialog
        // so it can be copied.
        HelpItems.Add(new HelpItemViewModel
        {
            Title = "Call and Discuss the problem",
            IconEmoji = "\uD83D\uDCDE",
            Command = new RelayCommand(_ => ShowContactDialog("Call Us", "Phone Number", "+910000000002"))
        });

        HelpItems.Add(new HelpItemViewModel
        {
            Title = "Send us an email",
            IconEmoji = "\u2709\uFE0F",
            Command = new RelayCommand(_ => ShowContactDialog("Email Us", "Email Address", "support@studyhelp.example"))
        });

        HelpItems.Add(new HelpItemViewModel
        {
            Title = "Book a Free Counselling and Demo",
            IconEmoji = "\uD83D\uDCC5",
            Command = new RelayCommand(_ => ShowCounsellingDialog())
        });
    }

    private void LoadFaqs()
    {
        // IsLoading is set and cleared within this same synchronous call.
        IsLoading = true;
        Faqs.Add(new FaqViewModel
        {
            Question = "How Can I Subscribe / Buy Products On QuameTec Website and App?",
            Answer = "Visit studyhelp.example, select your class and subject, then choose a plan and complete payment via UPI, card, or net banking."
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

    public void UpdateFaqs(IEnumerable<FaqViewModel> apiFaqs)
    {
        // A null or empty source leaves the current FAQs as they are, so an empty result keeps the
        // built-in list.
        if (apiFaqs == null) return;
        // The input is copied to a list first so it is enumerated only once, and the emptiness
        // check happens before Faqs is cleared.
        var list = new List<FaqViewModel>(apiFaqs);
        if (list.Count == 0) return;
        Faqs.Clear();
        foreach (var f in list) Faqs.Add(f);
    }

    private void LaunchWhatsApp(string phoneNumber)
    {
        try
        {
            var msg = Uri.EscapeDataString("Hi, I need help with QuameTec app");
            // The plus sign is removed from the number, so "+123" becomes "123", and the escaped
            // text is added as a query value.
            var url = $"https://wa.me/{phoneNumber.Replace("+", "")}?text={msg}";
            // UseShellExecute hands the URL to the system's default handler; any failure is shown
            // in a message box instead of propagating.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Unable to open WhatsApp: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ShowContactDialog(string title, string label, string value)
    {
        ContactDialogTitle = title;
        ContactDialogLabel = label;
        ContactDialogValue = value;
        // The flag is set after the three texts, so the dialog opens with its content already in
        // place.
        IsContactDialogOpen = true;
    }

    private void ShowCounsellingDialog()
    {
        // Reset form state
        CounsellingName = string.Empty;
        // Every field is cleared each time the form opens, so text from an earlier submission
        // never carries over.
        CounsellingMobile = string.Empty;
        CounsellingMessage = string.Empty;
        CounsellingStatusMessage = string.Empty;
        IsCounsellingFormOpen = true;
    }

    private async void SubmitCounsellingAsync()
    {
        // Returns at once while an earlier submission is still awaiting its callback, which
        // prevents duplicate requests.
        if (IsCounsellingBusy) return;

        // Basic validation
        if (string.IsNullOrWhiteSpace(CounsellingName) || string.IsNullOrWhiteSpace(CounsellingMobile))
        {
            // Only name and mobile are required; the message may be empty or null.
            CounsellingStatusMessage = "Please enter your name and mobile number.";
            return;
        }

        IsCounsellingBusy = true;
        CounsellingStatusMessage = "Submitting...";

        try
        {
            // Name and mobile cannot be null here because of the whitespace check above; a null
            // message becomes an empty string.
            var request = new CounsellingRequestDto
            {
                Name = CounsellingName!.Trim(),
                Mobile = CounsellingMobile!.Trim(),
                Message = CounsellingMessage?.Trim() ?? string.Empty
            };

            // Starts as false, so when no callback is set the failure message is shown.
            bool ok = false;
            if (_submitCallback != null)
            {
                // Any exception thrown by the callback is handled by the catch below, which shows
                // a generic error message.
                ok = await _submitCallback(request);
            }

            if (ok)
            {
                CounsellingStatusMessage = "Thank you! Our team will contact you shortly.";
                // Clear form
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
            CounsellingStatusMessage = "An error occurred. Please try again.";
        }
        finally
        {
            // The busy flag is reset whether the callback succeeded, returned false or threw.
            IsCounsellingBusy = false;
        }
    }

    private void CopyToClipboard()
    {
        try
        {
            // Copies whatever the contact dialog currently holds; any exception from the clipboard
            // call is shown in a message box rather than thrown.
            System.Windows.Clipboard.SetText(ContactDialogValue!);
            MessageBox.Show("Copied to clipboard", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to copy: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
