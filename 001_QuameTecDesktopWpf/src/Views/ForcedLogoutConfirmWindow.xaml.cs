using System.Windows;

namespace QuameTec.Desktop.Wpf.Views
{
    /// <summary>
    /// Confirms a Forced Logout. ShowDialog returns true only on the explicit confirm button;
    /// <see cref="DeleteOfflinePackages"/> tells the caller whether to delete the offline packages too.
    /// </summary>
    public partial class ForcedLogoutConfirmWindow : Window
    {
        public ForcedLogoutConfirmWindow()
        {
            InitializeComponent();
        }

        public bool DeleteOfflinePackages => DeleteOfflinePackagesBox.IsChecked == true;

        private void OnConfirmClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
