/*
 * Startup entry point that hands its only work to InitializeShellUseCase, so each Run call makes
 * exactly one Execute call.
 */
using QuameTec.Application.UseCases;

namespace QuameTec.Application.Services
{
    public sealed class BootstrapService
    {
        private readonly InitializeShellUseCase _initializeShellUseCase;

        public BootstrapService(InitializeShellUseCase initializeShellUseCase)
        {
            _initializeShellUseCase = initializeShellUseCase;
        }

        public void Run()
        {
            _initializeShellUseCase.Execute();
        }
    }
}
