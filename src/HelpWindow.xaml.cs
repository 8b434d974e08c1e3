/*
 * Shows localized help text in a dialog tied to the window that opened it. Its texts come from the
 * application's main window, which must be a MainWindow or the constructor's cast throws. Closing
 * by OK, Escape or the title bar all end in showing the parent again.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace license_client
{
    /// <summary>
    /// Interaction logic for HelpWindow.xaml
    /// </summary>
    public partial class HelpWindow : Window
    {
        private Window _parent;
        private MainWindow _mainWindow;

        /// <summary>
        /// Delegates the lookup so that help uses the same language resources as the main window.
        /// </summary>
        private string I18N(string iName)
        {
            return _mainWindow.I18N(iName);
        }

        public HelpWindow(Window iParent)
        {
            _parent = iParent;
            _mainWindow = (MainWindow)Application.Current.MainWindow;
            InitializeComponent();
            Title = I18N("helpMenuItem");
            HelpTextBlock.Text = I18N("helpText");
            OKButton.Content = I18N("okButton");
            _mainWindow.CenterWindowOnScreen(this);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The parent hid itself before opening help, so it is shown again here.
            _parent.Show();
        }
    }
}
