/*
 * WPF dialog for editing proxy settings kept as a JSON file whose path comes from the main window.
 * The constructor fills the radios and text fields from that file. SubmitForm rebuilds the whole
 * record from the form, overwrites the file and asks the main window to reload it. TestConnection
 * builds an HttpClient through the main window and fetches its VersionUrl to check the proxy.
 * Every close path re-shows the main window, which also supplies translations, message boxes and
 * proxy client creation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace license_client
{
    /// <summary>
    /// Interaction logic for ProxyWindow.xaml
    /// </summary>
    public partial class ProxyWindow : Window
    {
        /// <summary>
        /// Owner window, used for localisation, centering, messages, proxy clients and reloading
        /// settings after a save.
        /// </summary>
        private MainWindow _mainWindow;
        /// <summary>
        /// JSON settings file, read once in the constructor and fully overwritten by SubmitForm.
        /// </summary>
        private string _proxyPath;
        /// <summary>
        /// Body of the last test request; an empty body counts as a failed test.
        /// </summary>
        private string _asyncResponse;


        private string I18N(string iName)
        {
            return _mainWindow.I18N(iName);
        }


        public ProxyWindow(MainWindow mainWindow, string proxyPath)
        {
            InitializeComponent();

            _mainWindow = mainWindow;
            _proxyPath = proxyPath;
            _asyncResponse = "";

            Title = I18N("WinProxyTitle");
            RadioNoProxy.Content = I18N("noProxyRadio");
            RadioAutoProxy.Content = I18N("autoProxyRadio");
            RadioUseProxy.Content = I18N("proxyRadio");
            LabelProxyName.Content = I18N("proxyNameLabel");
            LabelProxyPort.Content = I18N("proxyPortLabel");
            LabelProxyUser.Content = I18N("proxyUserLabel");
            LabelProxyPassword.Content = I18N("proxyPasswordLabel");
            ButtonConnection.Content = I18N("connectionButton");
            ButtonOK.Content = I18N("okButton");
            ButtonCancel.Content = I18N("cancelButton");

            // The file must hold IsActive, Url, Port, Username and Password keys, or ToString on a
            // missing key throws; only Type may be absent. Type "2" is checked after IsActive, so
            // it wins over RadioUseProxy.
            if (File.Exists(proxyPath))
            {
                JObject proxyJsonObject = JObject.Parse(File.ReadAllText(proxyPath));

                if (proxyJsonObject["IsActive"].ToString() == "1")
                {
                    GroupBoxSetupProxy.IsEnabled = true;
                    RadioUseProxy.IsChecked = true;
                }

                if (proxyJsonObject["Type"] != null
                    && proxyJsonObject["Type"].ToString() == "2")
                {
                    RadioAutoProxy.IsChecked = true;
                }

                TextBoxProxyName.Text = proxyJsonObject["Url"].ToString();
                TextBoxProxyPort.Text = proxyJsonObject["Port"].ToString();
                TextBoxProxyUser.Text = proxyJsonObject["Username"].ToString();
                TextBoxProxyPassword.Password = proxyJsonObject["Password"].ToString();
            }

            _mainWindow.CenterWindowOnScreen(this);
        }


        /// <summary>
        /// Closing fires for Escape, Cancel and SubmitForm alike, so the main window is shown again
        /// whichever way the dialog ends.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            _mainWindow.Show();
        }


        /// <summary>
        /// Return submits, Escape closes and F1 swaps to help. Hide does not raise Closing, so the
        /// main window stays hidden while help is open.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                SubmitForm();
            }

            if (e.Key == Key.Escape)
            {
                Close();
            }

            if (e.Key.ToString() == "F1")
            {
                Hide();

                HelpWindow helpWindow = new HelpWindow(this);
                helpWindow.Show();
            }
        }


        private void NoProxyRadio_Click(object sender, RoutedEventArgs e)
        {
            GroupBoxSetupProxy.IsEnabled = false;
        }


        private void ProxyRadio_Click(object sender, RoutedEventArgs e)
        {
            GroupBoxSetupProxy.IsEnabled = true;
        }


        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            SubmitForm();
        }


        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.Show();
            Close();
        }


        private void ProxyTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                SubmitForm();
            }
        }


        private void ConnectionButton_Click(object sender, RoutedEventArgs e)
        {
            TestConnection();
        }


        // --------------------------------------------------------------------


        private void SubmitForm()
        {
            // All fields are saved even when the proxy ends up inactive, so the user's input
            // survives a failed setup.
            var url = TextBoxProxyName.Text;
            var proxyPort = TextBoxProxyPort.Text;
            var username = TextBoxProxyUser.Text;
            var password = TextBoxProxyPassword.Password;

            // The system proxy (type 2) is a proxy too: CheckProxyFile uses it only with IsActive 1.
            var isActive = ((bool)(RadioUseProxy.IsChecked) || (bool)(RadioAutoProxy.IsChecked)) ? "1" : "0";
            var proxyType = GetProxyType();
            var uri = "";

            // Only a manual proxy gets a Uri. For auto or no proxy, "Uri" is stored empty.
            if (proxyType == MainWindow.UseProxy)
            {
                uri = GenerateUri(url, proxyPort);

                // An unusable address or an empty host name turns the proxy off but still saves
                // the record.
                if (uri.Equals(string.Empty) || (isActive == "1" && url.Length == 0))
                {
                    isActive = "0";
                }
            }

            var proxy = new Dictionary<string, string>()
            {
                { "IsActive", isActive },
                { "Uri",  uri },
                { "Url", url },
                { "Port", proxyPort },
                { "Username", username },
                { "Password", password },
                { "Type", proxyType.ToString() }
            };

            // Writes the same seven keys the constructor reads back, with Type stored as the
            // number's text.
            var serializedProxy = JsonConvert.SerializeObject(proxy, Formatting.Indented);

            File.WriteAllText(_proxyPath, serializedProxy);

            // Must follow the write, since the main window reloads its proxy from this file.
            _mainWindow.CheckProxyFile();

            _mainWindow.Show();
            Close();
        }


        /// <summary>
        /// Returns the normalised proxy address, or "" after showing an error when Uri rejects it.
        /// Callers treat "" as failure.
        /// </summary>
        private string GenerateUri(string url, string proxyPort)
        {
            var uri = "";

            url = url.Contains("http") ? url : "http://" +url;
            var testingUri = proxyPort.Length == 0 || url.Length == 0 ? url : url + ":" + proxyPort;

            try
            {
                uri = testingUri.Length == 0 ? string.Empty : new Uri(testingUri).ToString();
            }
            catch (Exception)
            {
                _mainWindow.ShowError(testingUri + " kann nicht benutzt werden. Bitte überprüfen Ihre Angaben.");
                uri = "";
            }

            return uri;
        }


        /// <summary>
        /// If both radios are checked, the automatic proxy takes precedence over the manual one.
        /// </summary>
        private int GetProxyType()
        {
            var proxyType = MainWindow.NoProxy;

            if (RadioAutoProxy.IsChecked.Value) proxyType = MainWindow.AutoProxy;
            else if (RadioUseProxy.IsChecked.Value) proxyType = MainWindow.UseProxy;

            return proxyType;
        }


        /// <summary>
        /// With no proxy selected, nothing happens. Otherwise the window is disabled with a wait
        /// cursor during one GET to the main window's VersionUrl, and the outcome is shown as a
        /// message.
        /// </summary>
        private async void TestConnection()
        {
            HttpClient httpProxyClient = null;
            int proxyType = GetProxyType();

            if (proxyType.Equals(MainWindow.NoProxy))
            {
                return;
            }

            if (proxyType.Equals(MainWindow.AutoProxy))
            {
                httpProxyClient = _mainWindow.CreateAutomaticProxy();
            }
            else if (proxyType.Equals(MainWindow.UseProxy))
            {
                var testingUri = GenerateUri(TextBoxProxyName.Text, TextBoxProxyPort.Text);

                if (!testingUri.Equals(string.Empty))
                {
                    httpProxyClient = _mainWindow.CreateManualProxy(testingUri, TextBoxProxyUser.Text, TextBoxProxyPassword.Password);
                }
            }

            // Covers both a failed manual address and a null client from the main window.
            if (httpProxyClient == null)
            {
                _mainWindow.ShowError(I18N("MsgErrCannotCreateProxy"));
                return;
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                Mouse.OverrideCursor = Cursors.Wait;
                IsEnabled = false;
            }
            );

            try
            {
                // Sets the process-wide TLS protocols, so every later ServicePointManager-based
                // connection in the application is affected, not only this test.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // EnsureSuccessStatusCode turns a non-2xx status into HttpRequestException, which
                // the first catch reports as a proxy failure.
                _asyncResponse = await (await httpProxyClient.GetAsync(_mainWindow.VersionUrl)).EnsureSuccessStatusCode().Content.ReadAsStringAsync();

                if (_asyncResponse.Equals(string.Empty))
                {
                    _mainWindow.ShowError(I18N("MsgErrCannotCreateProxy"));
                }
                else
                {
                    _mainWindow.ShowInfo(I18N("MsgProxyCreated"));
                }
            }
            catch (HttpRequestException)
            {
                _mainWindow.ShowError(I18N("MsgErrCannotCreateProxy"));

            }
            catch (NotSupportedException)
            {
                _mainWindow.ShowError(I18N("MsgErrHTTPSNotSupported"));
            }
            catch (TaskCanceledException)
            {
                _mainWindow.ShowError(I18N("MsgErrCannotCreateProxy"));
            }

            // Reached after success or one of the three caught exceptions, and gives back the
            // cursor and input.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Mouse.OverrideCursor = null;
                IsEnabled = true;
            }
            );
        }
    }
}
