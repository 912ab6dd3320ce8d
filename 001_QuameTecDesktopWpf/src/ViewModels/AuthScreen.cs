/*
 * Enumerates the screens, from welcome and login through offline library, that the app can switch
 * between.
 */
namespace QuameTec.Desktop.Wpf.ViewModels;

public enum AuthScreen
{
    Welcome,
    Login,
    LoginOtp,
    SignUp,
    SignUpOtp,
    Dashboard,
    SystemTimeError,
    Maintenance,
    UpdateRequired,
    Loading,
    OfflineLibrary,
    FieldInstallTokenEntry,
}
