using System.Windows;

namespace PipingManager
{
    /// <summary>
    /// Asks for a licence key when no saved key is active.
    /// </summary>
    public partial class LicenseWindow : Window
    {
        public LicenseWindow()
        {
            InitializeComponent();
        }

        public string LicenseKey => KeyText.Text.Trim();

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
