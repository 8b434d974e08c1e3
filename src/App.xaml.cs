/*
 * Starts the program by building the main window, applying the /silent and /shutdown switches, and
 * then loading installation data, settings and license status before the window is shown.
 * Afterwards /getlicense or /release runs against whatever the window's input fields hold at that
 * point.
 */
using System;
using System.Linq;
using System.Windows;

namespace license_client
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        #region Methods
        private static bool HasArgument(string[] iArgs, string iName)
        {
            // Matches whole arguments only, ignoring case, so "/Silent" counts but "/silent:1"
            // does not.
            return iArgs.Any(_arg => string.Equals(_arg, iName, StringComparison.OrdinalIgnoreCase));
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            MainWindow _mainWindow = new MainWindow();
            if (HasArgument(e.Args, "/silent"))
            {
                _mainWindow.SetSilent();
            }
            if (HasArgument(e.Args, "/shutdown"))
            {
                _mainWindow.SetShutDown();
            }
            _mainWindow.CheckInstallationJson();
            _mainWindow.ReadSettingsFile();
            _mainWindow.UpdateLicenseStatus();
            _mainWindow.Show();
            // Because of the else-if, /getlicense wins when both switches are given.
            if (HasArgument(e.Args, "/getlicense"))
            {
                _mainWindow.GetLicense(_mainWindow.LicenseInput.Text, _mainWindow.SublicenseInput.Text, _mainWindow.CustomerInput.Text);
            }
            else if (HasArgument(e.Args, "/release"))
            {
                _mainWindow.ReleaseLicense(_mainWindow.SublicenseInput.Text);
            }
        }
        #endregion
    }
}
