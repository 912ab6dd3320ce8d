/*
 * Wraps the shell's asynchronous sign-up, login, OTP and system time check tasks as void methods
 * that take an ignored object parameter, the shape a command execute delegate expects.
 */
namespace QuameTec.Desktop.Wpf.ViewModels;

public sealed partial class ShellViewModel : BaseViewModel
{
    async void ExecuteShowSignUp(object? _) => await PrepareSignupAsync();

    private async void ExecuteRetrySystemCheck(object? _) => await RetrySystemTimeCheckAsync();

    private async void ExecuteSubmitLogin(object? _) => await SubmitLoginAsync();

    private async void ExecuteSubmitLoginOtp(object? _) => await SubmitLoginOtpAsync();

    private async void ExecuteSubmitSignUp(object? _) => await SubmitSignUpAsync();

    private async void ExecuteSubmitSignUpOtp(object? _) => await SubmitSignUpOtpAsync();
}
