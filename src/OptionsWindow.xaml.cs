/*
 * Dialog that edits, in place, a GeneralOptions instance owned by the caller. Window_Loaded copies
 * its values into the text boxes and the password box. Save_Click writes them back and sets
 * DialogResult to true, and Cancel_Click sets it to false without touching the object.
 */
using System.Windows;
using System.Windows.Controls;

namespace FXTS2_Watchdog
{
    /// <summary>
    /// Interaction logic for OptionsWindow.xaml
    /// </summary>
    public partial class OptionsWindow : Window
    {
        private readonly GeneralOptions _options;

        public OptionsWindow(GeneralOptions options)
        {
            _options = options;
            InitializeComponent();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // MainWindow writes the options to disk only when this is true.
            DialogResult = true;
            _options.TargetEmail = targetEmailTB.Text;
            _options.SMTPAddress = addressTB.Text;
            _options.Password = passwordTB.Password;
            _options.Username = usernameTB.Text;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            targetEmailTB.Text = _options.TargetEmail;
            addressTB.Text = _options.SMTPAddress;
            usernameTB.Text = _options.Username;
            passwordTB.Password = _options.Password;
        }
    }

}
