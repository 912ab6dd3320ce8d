using System;
using System.Windows;
using QuameTec.Desktop.Wpf.Bootstrapper;
using QuameTec.Desktop.Wpf.ViewModels;
using QuameTec.Desktop.Wpf.Views;
using QuameTec.Infrastructure.Network;
using QuameTec.Infrastructure.Proxy;

namespace QuameTec.Desktop.Wpf
{
    /// <summary>
    /// Program start. Decides how the API is reached (local Caddy proxy, managed TLS bridge or
    /// direct) before ServiceRegistry builds the HTTP clients, then opens ShellWindow, which builds
    /// its ShellViewModel through ServiceRegistry.CreateShellViewModel().
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Read by ServiceRegistry: the API clients send through ManagedTlsHttpHandler (https only).
        /// </summary>
        public static bool UseManagedTlsBridge { get; private set; }

        /// <summary>
        /// Read by ServiceRegistry: the API is reached through LocalProxyBaseUrl instead of ApiBaseUrl.
        /// </summary>
        public static bool UseCaddyProxy { get; private set; }

        private CaddyProxyManager _caddyProxy;
        private ShellViewModel _shellViewModel;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;

            UseCaddyProxy = ServiceRegistry.ReadBoolean("UseCaddyProxy");
            if (UseCaddyProxy)
            {
                // The proxy answers on plain http at 127.0.0.1, so the https-only TLS bridge stays off.
                _caddyProxy = new CaddyProxyManager(baseDirectory);
                if (!_caddyProxy.IsCaddyInstalled())
                    _caddyProxy.InstallCaddy();
                _caddyProxy.Start();
            }
            else if (ServiceRegistry.ReadBoolean("UseManagedTlsBridge"))
            {
                // The bridge is used only when the API cannot be reached directly over SChannel.
                var checker = new ConnectivityChecker(ServiceRegistry.ReadApiConfiguration().ApiBaseUrl, string.Empty, baseDirectory);
                UseManagedTlsBridge = !checker.CanReachApiDirectly();
            }

            var window = new ShellWindow();
            _shellViewModel = (ShellViewModel)window.DataContext;
            MainWindow = window;
            window.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _shellViewModel?.StopMasterModeOnExit();
            _caddyProxy?.Dispose();
            base.OnExit(e);
        }
    }
}
