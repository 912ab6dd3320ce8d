/*
 * Enumerates the screens a view can switch between, from welcome and login to dashboard and error
 * states.
 */
using QuameTec.Application.DTOs;
using QuameTec.Desktop.Wpf.Services;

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
    Intro
}
