/*
 * Starts the shell by navigating to the login section; Execute does nothing else and depends only
 * on the injected INavigationService.
 */
using QuameTec.Application.Interfaces;
using QuameTec.Domain.Enums;

namespace QuameTec.Application.UseCases
{
    public sealed class InitializeShellUseCase
    {
        private readonly INavigationService _navigationService;

        public InitializeShellUseCase(INavigationService navigationService)
        {
            _navigationService = navigationService;
        }

        public void Execute()
        {
            _navigationService.Navigate(AppSection.Login);
        }
    }
}
