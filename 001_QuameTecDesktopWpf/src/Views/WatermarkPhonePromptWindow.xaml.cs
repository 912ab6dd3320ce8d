using System.Windows;

namespace QuameTec.Desktop.Wpf.Views
{
    /// <summary>
    /// Asks the user for the mobile number to watermark playback with. The caller reads
    /// <see cref="EnteredPhoneNumber"/> only when ShowDialog returns true, and normalizes it itself.
    /// </summary>
    public partial class WatermarkPhonePromptWindow : Window
    {
        public WatermarkPhonePromptWindow(string reason)
        {
            InitializeComponent();
            ReasonText.Text = reason;
        }

        public string EnteredPhoneNumber { get; private set; }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            EnteredPhoneNumber = PhoneNumberBox.Text;
            DialogResult = true;
        }
    }
}
