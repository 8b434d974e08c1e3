/*
 * Main window of a WPF client that requests, stores and releases a licence for a locally installed
 * program through a web service. On construction it localises its controls, derives the machine's
 * MAC address and host name, turns all file names into absolute paths under the common documents
 * folder, and builds the shared HttpClient from the proxy file. Each request posts a JSON string
 * as a form field, and the reply's O_ERR code decides whether the licence file is written, deleted
 * or an error is shown. The settings file, an optional INI file and the IsActive flag keep the
 * form fields and the status indicator in step. IsReady, toggled by StartSync and StopSync, blocks
 * new requests while one is running.
 */
using IniParser;
using IniParser.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace license_client
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IDisposable
    {

        #region Constants
        /// <summary>
        /// Every service endpoint is built from this base by compile-time concatenation, so
        /// changing the base moves all requests at once.
        /// </summary>
        private const string _domain = "https://portal.example/license_server/";
        private const string _getLicenseUrl = _domain + "web/site/license";
        private const string _releaseLicenseUrl = _domain + "web/site/release";
        private const string _downloadPath = _domain + "downloads/Lizenz-Verwaltung.exe";
        private const string _getLicensesUrl = _domain + "web/site/licenselist";
        private const string _getSublicensesUrl = _domain + "web/site/sublicense-state";
        private const string _getVersionUrl = _domain + "web/site/version";

        /// <summary>
        /// The directory name selects the data folder under the common documents folder. The
        /// executable name locates the file whose product version is sent with each licence
        /// request.
        /// </summary>
        private const string _applicationDir = "ELEKTROMANAGER11";
        private const string _applicationName = "ELEKTROMANAGER.exe";
        private const string _applicationNo = "10000";
        private const string _applicationVersion = "11";
        #endregion

        #region Variables
        /// <summary>
        /// _isSilent suppresses several message boxes and ends the application after a licence is
        /// written or a release finishes. _isShutDown makes each request path end the application
        /// in its finally block.
        /// </summary>
        private bool _isSilent = false;
        private bool _isShutDown = false;
        /// <summary>
        /// Chosen in the constructor from the UI culture's two-letter code; I18N reads every
        /// caption and message from it.
        /// </summary>
        private ResourceManager _res_man;
        /// <summary>
        /// Compared with the IsActive and Type entries of the proxy file in CheckProxyFile.
        /// </summary>
        public const int NoProxy = 0;
        public const int UseProxy = 1;
        public const int AutoProxy = 2;
        /// <summary>
        /// Shared by all requests. CheckProxyFile assigns it during start-up, and Dispose releases
        /// it.
        /// </summary>
        public HttpClient Internet;
        /// <summary>
        /// Set by the first Dispose call so that later calls, including the one from the finalizer,
        /// do nothing.
        /// </summary>
        private bool disposedValue;
        #endregion

        #region Properties
        /// <summary>
        /// Looks up a localised string by key. ResourceManager.GetString returns null for a key the
        /// resource set does not contain.
        /// </summary>
        public string I18N(string iName)
        {
            return _res_man.GetString(iName);
        }
        public string ApplicationNo
        {
            get
            {
                return _applicationNo;
            }
        }

        public string AppVersion
        {
            get
            {
                return _applicationVersion;
            }
        }

        public string VersionUrl
        {
            get
            {
                return _getVersionUrl;
            }
        }

        public string GetLicensesUrl
        {
            get
            {
                return _getLicensesUrl;
            }
        }

        public string GetSublicensesUrl
        {
            get
            {
                return _getSublicensesUrl;
            }
        }

        /// <summary>
        /// Holds the full path once InitalizeComponents has prefixed the data folder; before that
        /// it holds only the bare file name.
        /// </summary>
        public string SettingsJson
        {
            get
            {
                return _settingsJson;
            }
        }

        public string InstallationJson
        {
            get
            {
                return _installationJson;
            }
        }
        /// <summary>
        /// Product version of the main executable, read in InitalizeComponents and sent as
        /// I_FULL_VERSION.
        /// </summary>
        private string _applicationFullVersion = "";
        /// <summary>
        /// Colon-separated form of the first active interface's physical address, sent as
        /// I_MAC_ADDRESS.
        /// </summary>
        private string _macAddress = "";
        private string _computerName = "";
        /// <summary>
        /// These start as relative names and are turned into absolute paths once in
        /// InitalizeComponents; running that method again would prefix them twice.
        /// </summary>
        private string _licenseFile = "License\\license.li2";
        private string _installationJson = "installation.json";
        private string _settingsJson = "settings.json";
        private string _proxyJson = "proxy.json";
        private string _iniLicense2C = "Ini\\License2C.ini";

        public string SavedPassword { get; set; } = "";

        public string SavedCustomer { get; set; } = "";

        /// <summary>
        /// False until start-up finishes and while a request runs. While it is false, GetLicense
        /// ignores calls and ReleaseLicense only honours a pending shutdown.
        /// </summary>
        public bool IsReady { get; set; } = false;

        /// <summary>
        /// Only sets the startup location, so it takes effect only before the window is first
        /// shown.
        /// </summary>
        public void CenterWindowOnScreen(Window window)
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        #endregion

        #region Methods
        /// <summary>
        /// No method of this class clears either flag again once it is set.
        /// </summary>
        public void SetSilent()
        {
            _isSilent = true;
        }

        public void SetShutDown()
        {
            _isShutDown = true;
        }

        /// <summary>
        /// The resource manager has to exist before InitalizeComponents, which already calls I18N
        /// for the status texts. For a German UI, for example, the base name becomes
        /// license_client.lang_de.
        /// </summary>
        public MainWindow()
        {
            _res_man = new ResourceManager("license_client.lang_" + System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, Assembly.GetExecutingAssembly());
            // The captions below can only be set after this call, because it creates the XAML
            // controls.
            InitalizeComponents();
            Title = I18N("ProgramName");
            fileMenu.Header = I18N("fileMenu");
            exitMenu.Header = I18N("exitMenu");
            settingsMenu.Header = I18N("settingsMenu");
            proxyMenuItem.Header = I18N("proxyMenuItem");
            connectiontestMenuItem.Header = I18N("connectionButton");
            helpMenuItem.Header = I18N("helpMenuItem");
            CustomerLabel.Content = I18N("customerLabel");
            LicenseLabel.Content = I18N("licenseLabel");
            SublicenseLabel.Content = I18N("sublicenseLabel");
            GetLicenseButton.Content = I18N("getLicenseButton");
            SublicenseButton.Content = I18N("sublicenseButton");
            ReleaseLicenseButton.Content = I18N("releaseLicenseButton");
            InfoLeftTextBlock.Text = I18N("infoLeftTextBlock");
            infoRightTextBlock.Text = I18N("infoRightTextBlock");
        }

        //Dispose

        ~MainWindow()
        {
            // Ändern Sie diesen Code nicht. Fügen Sie Bereinigungscode in der Methode "Dispose(bool iDisposing)" ein.
            Dispose(iDisposing: false);
        }

        /// <summary>
        /// Only the HttpClient is released. iDisposing is not consulted, so the finalizer path
        /// disposes the client as well.
        /// </summary>
        protected virtual void Dispose(bool iDisposing)
        {
            if (!disposedValue)
            {
                if (Internet != null)
                {
                    Internet.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Ändern Sie diesen Code nicht. Fügen Sie Bereinigungscode in der Methode "Dispose(bool iDisposing)" ein.
            Dispose(iDisposing: true);
            // Stops the finalizer from running again after an explicit Dispose.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs the XAML initialisation and then gathers machine identity and paths in an order
        /// later steps rely on. The paths must be absolute before CheckProxyFile reads the proxy
        /// file, and IsReady is set last so that no request can start earlier.
        /// </summary>
        private void InitalizeComponents()
        {
            InitializeComponent();
            // Takes the first interface whose status is Up. PhysicalAddress.ToString yields hex
            // digits without separators, and the fallback gives an empty string when no interface
            // is up.
            string mac = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                .Select(nic => nic.GetPhysicalAddress().ToString())
                .FirstOrDefault() ?? "";
            // Appends each pair of hex digits with a trailing colon. For 00155D0A1B2C this gives
            // 00:15:5D:0A:1B:2C: before the last colon is cut below.
            for (var i = 0; i < mac.Length; i += 2)
            {
                _macAddress += mac.Substring(i, 2) + ":";
            }
            // Guards the trim, so an empty address stays empty instead of failing on a negative
            // length.
            if (_macAddress != "")
            {
                _macAddress = _macAddress.Substring(0, _macAddress.Length - 1);
            }
            // Sent as I_COMPUTER_NAME when requesting a licence and when releasing one.
            _computerName = Dns.GetHostName();

            this.ComputerNameStatus.Text = I18N("Computername") + ": " + _computerName;
            // This program's own version is read from the file named by the app domain's friendly
            // name.
            this.VersionStatusText.Text = I18N("Version") + ": " + FileVersionInfo.GetVersionInfo(AppDomain.CurrentDomain.FriendlyName).ProductVersion;

            // The licence file and the INI file sit directly under this folder; the JSON files sit
            // in its Client subfolder.
            string applicationDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + "\\RENBERIA\\" + _applicationDir + "\\";
            _licenseFile = applicationDataDir + _licenseFile;
            _iniLicense2C = applicationDataDir + _iniLicense2C;

            string iniDir = applicationDataDir + "Client\\";
            _settingsJson = iniDir + _settingsJson;
            _proxyJson = iniDir + _proxyJson;
            _installationJson = iniDir + _installationJson;

            // Creating the Client folder here lets the first write of settings.json succeed.
            if (!Directory.Exists(iniDir))
            {
                Directory.CreateDirectory(iniDir);
            }

            // The main executable is expected in a Bin folder beside this program's base
            // directory, and its product version is read from there.
            string _applicationFile = AppDomain.CurrentDomain.BaseDirectory + "..\\Bin\\" + _applicationName;
            _applicationFullVersion = FileVersionInfo.GetVersionInfo(_applicationFile).ProductVersion;
            // Must run after the paths above are set, because it reads the proxy file from the
            // Client folder.
            CheckProxyFile();
            CenterWindowOnScreen(this);
            IsReady = true;
        }

        /// <summary>
        /// F1 hides this window and opens help with a reference back to it; the key is compared by
        /// its name.
        /// </summary>
        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key.ToString() == "F1")
            {
                this.Hide();
                HelpWindow helpWindow = new HelpWindow(this);
                helpWindow.Show();
            }
        }

        /// <summary>
        /// Return in any of the three fields sends the request directly, bypassing the dongle and
        /// empty-field checks that the button handler performs.
        /// </summary>
        private void CustomerInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                GetLicense(this.LicenseInput.Text, this.SublicenseInput.Text, this.CustomerInput.Text);
            }
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void LicenseInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                GetLicense(this.LicenseInput.Text, this.SublicenseInput.Text, this.CustomerInput.Text);
            }
        }

        private void SublicenseInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                GetLicense(this.LicenseInput.Text, this.SublicenseInput.Text, this.CustomerInput.Text);
            }
        }

        private void HelpMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            HelpWindow helpWindow = new HelpWindow(this);
            helpWindow.Show();
        }

        /// <summary>
        /// The proxy window receives the absolute path of the proxy file it edits.
        /// </summary>
        private void ProxyMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            ProxyWindow proxyWindow = new ProxyWindow(this, _proxyJson);
            proxyWindow.Show();
        }


        private void SublicenseMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            // The sublicence window is given the customer number currently typed in.
            SublicenseWindow sublicenseWindow = new SublicenseWindow(this, CustomerInput.Text);
            sublicenseWindow.Show();
        }

        private void ReleaseLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            // Release is attempted only when the main program is not running; otherwise
            // CheckRunningMainApplication has already shown the reason.
            if (!CheckRunningMainApplication())
            {
                ReleaseLicense(this.SublicenseInput.Text);
            }
        }

        private void ConnectionTestButton_Click(object sender, RoutedEventArgs e)
        {
            ConnectionTest();
        }

        /// <summary>
        /// A dongle licence in the local file first asks for confirmation, and answering No ends
        /// the handler. After that only the first empty field is reported, checked in the order
        /// licence, sublicence, customer.
        /// </summary>
        private void GetLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            bool _noError = true;
            if (DongleLicenseFound())
            {
                if (MessageBox.Show(I18N("MsgDongleLicenseFound"), I18N("MsgInformation"),
                    MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.No)
                {
                    return;
                }
            }
            if (LicenseInput.Text.Length == 0)
            {
                ShowError(I18N("MsgLicenseNoEmpty"));
                _noError = false;
            } else if (SublicenseInput.Text.Length == 0)
            {
                ShowError(I18N("MsgSublicenseNoEmpty"));
                _noError = false;
            } else if (CustomerInput.Text.Length == 0)
            {
                ShowError(I18N("MsgCustomerNoEmpty"));
                _noError = false;
            }
            if (_noError)
            {
                GetLicense(this.LicenseInput.Text, this.SublicenseInput.Text, this.CustomerInput.Text);
            }
        }
        #endregion

        #region Internet
        /// <summary>
        /// Calls the version endpoint and treats O_ERR 200 as success, showing the server version
        /// from O_MSG. In silent mode the reply is neither parsed nor shown. Any other exception,
        /// such as a missing O_ERR key, reaches the generic error, which appears even when silent.
        /// </summary>
        private async void ConnectionTest()
        {
            StartSync();
            try
            {
                var response = await Internet.GetAsync(_getVersionUrl);
                string responseMessage = await response.Content.ReadAsStringAsync();
                if ((responseMessage.Length > 0) && (!_isSilent))
                {
                    JObject jResponse = JObject.Parse(responseMessage);
                    if (jResponse["O_ERR"].ToString() != "200")
                    {
                        ShowError(I18N("MsgVerifyConnection") + "\n\n" + responseMessage);
                    }
                    else
                    {
                        ShowInfo(I18N("MsgVerifyConnectionSuccess") + "\n\n" + I18N("serverVersion") + jResponse["O_MSG"].ToString());

                    }

                }
            }
            catch (HttpRequestException e)
            {
                if (!_isSilent)
                {
                    ShowError(I18N("MsgVerifyConnection") + "\n\n" + e.Message);
                }
            }
            catch (Exception)
            {
                ShowError();
            }
            finally
            {
                // StopSync runs on every path so IsReady is restored. The shutdown flag ends the
                // application after the test.
                StopSync();
                if (_isShutDown)
                {
                    Application.Current.Shutdown();
                }
            }

        }


        /// <summary>
        /// Does nothing while IsReady is false, so pressing Return again during a request sends
        /// nothing. The details are saved before sending, with IsActive reset to its default of 0.
        /// </summary>
        public void GetLicense(string iLicense, string iSublicense, string iCustomer = "0")
        {
            if (IsReady)
            {
                StartSync();
                GetLicenseButton.IsEnabled = false;
                SaveLicenseDetails(iLicense, iSublicense, iCustomer);
                // I_PASSWORD is always sent empty, and every value is sent as a JSON string.
                string request = "{\"I_CUSTOMER_NO\":\"" + iCustomer
                    + "\",\"I_SUBLICENSE_NO\":\"" + iSublicense
                    + "\",\"I_LICENSE_NO\":\"" + iLicense
                    + "\",\"I_COMPUTER_NAME\":\"" + _computerName
                    + "\",\"I_MAC_ADDRESS\":\"" + _macAddress
                    + "\",\"I_PASSWORD\":\"" + ""
                    + "\",\"I_FULL_VERSION\":\"" + _applicationFullVersion
                    + "\"}";
                // The async void call returns at its first await, so GetLicense returns before the
                // reply arrives and the result is handled later on the UI thread.
                GetLicenseAsync(request, iSublicense);
            }
        }

        private async void GetLicenseAsync(string iRequest, string iSublicense)
        {
            try
            {
                // The JSON travels as a single form field named request in a URL-encoded POST
                // body.
                var dict = new Dictionary<string, string>
                {
                    { "request", iRequest }
                };
                var req = new FormUrlEncodedContent(dict);
                var response = await Internet.PostAsync(_getLicenseUrl, req);
                string responseMessage = await response.Content.ReadAsStringAsync();
                // A reply that is not JSON, or that lacks a field, reaches the general catch and
                // is shown as that exception's message.
                LicenseFileSave(responseMessage);
            }
            catch (HttpRequestException e)
            {
                if (!_isSilent) {
                    ShowError(I18N("MsgVerifyConnection") + "\n\n" + e.Message);
                }
            }
            catch (Exception e)
            {
                ShowError(e.Message);
            }
            finally
            {
                // Runs on every outcome and re-enables the button that GetLicense disabled.
                StopSync();
                GetLicenseButton.IsEnabled = true;
                if (_isShutDown)
                {
                    Application.Current.Shutdown();
                }
            }
        }

        private void DeleteLocalLicense()
        {
            if (File.Exists(_licenseFile))
            {
                File.Delete(_licenseFile);
            }
            // Löschen aller lokalen License-Files, auch alte Bak-Files
            string licenseDir = Path.GetDirectoryName(_licenseFile);
            // The first pattern matches names with li2 after a dot, such as license.li2 or
            // license.li2.bak; the second matches names containing license before an extension.
            foreach (string file in Directory.GetFiles(licenseDir, "*.*li2*"))
            {
                File.Delete(file);
            }
            foreach (string file in Directory.GetFiles(licenseDir, "*license*.*"))
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// O_ERR 0 writes the licence and marks it active. Codes 400 and -1 to -7 remove the local
        /// licence and mark it inactive. Every other code only shows O_MSG and leaves local files
        /// and status unchanged.
        /// </summary>
        public void LicenseFileSave(string iLicense)
        {
            JObject licenseResponse = JObject.Parse(iLicense);
            string licErr = licenseResponse["O_ERR"].ToString();
            if (licErr == "0")
            {
                // The Base64 encode and decode cancel each other out, so the file receives the
                // UTF-8 bytes of O_FILE's text.
                string licenseEncoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(licenseResponse["O_FILE"].ToString()));
                byte[] licensebytes = Convert.FromBase64String(licenseEncoded);
                File.WriteAllBytes(_licenseFile, licensebytes);
                // The fields are enabled only while no licence is active; SetLicenseStatus disables them.
                bool _isFirstLicense = CustomerInput.IsEnabled;
                SetLicenseStatus("1");
                // In silent mode a successful write ends the application at once, without any
                // message.
                if (_isSilent)
                {
                    Application.Current.Shutdown();
                }
                else
                {
                    if (_isFirstLicense)
                    {
                        ShowInfo(I18N("MsgLicenseComplete"));
                    }
                    else
                    {
                        ShowInfo(I18N("MsgLicenseUpdated"));
                    }
                }
            }
            else if ((licErr == "400") || (licErr == "-1") || (licErr == "-2") || (licErr == "-3") || (licErr == "-4") || (licErr == "-5") || (licErr == "-6") || (licErr == "-7"))
            {
                // Local files are deleted and the status is set to inactive before the error is
                // shown, so the fields become editable again.
                DeleteLocalLicense();
                SetLicenseStatus("0");
                ShowError(I18N("MsgNoLicenseFound") + Environment.NewLine +
                    licenseResponse["O_MSG"].ToString() + Environment.NewLine + Environment.NewLine +
                    I18N("MsgVerifyInfo"));
            }
            else if (licErr == "-8")
            {
                // Code -8 is handled exactly like the final branch: only the server message is
                // shown.
                ShowError(licenseResponse["O_MSG"].ToString());
            }
            else
            {
                ShowError(licenseResponse["O_MSG"].ToString());
            }
        }

        public void ReleaseLicense(string iSublicense)
        {
            if (IsReady)
            {
                // Fire-and-forget like GetLicenseAsync; this method returns before the release
                // completes.
                ReleaseLicenseAsync(iSublicense);
            } else
            {
                // A pending shutdown is still carried out even when no release is sent.
                if (_isShutDown)
                {
                    Application.Current.Shutdown();
                }
            }
        }

        private async void ReleaseLicenseAsync(string iSublicense)
        {
            try
            {
                StartSync();
                // The release identifies the licence by sublicence number and host name only.
                string request = "{\"I_SUBLICENSE_NO\":\"" + iSublicense + "\", \"I_COMPUTER_NAME\":\"" + _computerName + "\"}";
                var dict = new Dictionary<string, string>
                {
                    { "request", request }
                };
                var req = new FormUrlEncodedContent(dict);
                var response = await Internet.PostAsync(_releaseLicenseUrl, req);
                JObject releaseLicenseResponse = JObject.Parse(await response.Content.ReadAsStringAsync());
                string licErr = releaseLicenseResponse["O_ERR"].ToString();
                // Codes 0, 1, -5 and 400 all count as a completed release, so the local licence is
                // removed and the status cleared. Any other code shows O_MSG and keeps local state
                // as it was.
                if ((licErr == "0") || (licErr == "1") || (licErr == "-5") || (licErr == "400"))
                {
                    DeleteLocalLicense();
                    SetLicenseStatus("0");
                    if (!_isSilent)
                    {
                        ShowInfo(I18N("MsgLicenseReleased"));
                    }
                } else
                {
                    ShowError(releaseLicenseResponse["O_MSG"].ToString());
                }
            }
            catch (HttpRequestException e)
            {
                ShowError(I18N("MsgVerifyConnection") + "\n\n" + e.Message);
            }
            catch (Exception e)
            {
                ShowError(e.Message);
            }
            finally
            {
                StopSync();
                // Unlike GetLicenseAsync, silent mode here ends the application on every outcome,
                // including errors.
                if ((_isSilent)|| (_isShutDown))
                {
                    Application.Current.Shutdown();
                }
            }
        }
        #endregion

        #region Licensefile

        /// <summary>
        /// Decrypts the licence file and looks for true in the five characters that follow the word
        /// dongle and one separator. For text containing dongle:true; the substring starting seven
        /// characters after the match is true;, so the result is true. Texts of 12 characters or
        /// fewer count as no dongle licence.
        /// </summary>
        public bool DongleLicenseFound()
        {
            bool _isDongleLicense = false;
            string _licenseText = LicenseFileLoad();
            if (_licenseText.Length > 12)
            {
                int _posDongle = _licenseText.IndexOf("dongle");
                // Decrypt drops spaces, so the value is matched without a trailing one.
                _isDongleLicense = _licenseText.Substring(_posDongle + 7, 5).IndexOf("true") >= 0;
            }
            return _isDongleLicense;
        }

        /// <summary>
        /// Returns an empty string when the file is missing or when reading or decoding throws, so
        /// callers see no licence instead of an exception.
        /// </summary>
        public string LicenseFileLoad()
        {
            string _fileContent = "";
            if (File.Exists(_licenseFile))
            {
                try
                {
                    byte[] encrypted = File.ReadAllBytes(_licenseFile);
                    _fileContent = Decrypt(encrypted);

                }
                catch (Exception) { }
            }
            return _fileContent;
        }

        /// <summary>
        /// Decodes the file in groups of three bytes. The first byte's character is looked up in
        /// _key to give the high four bits, and the third byte's character in _iv to give the low
        /// four bits; the middle byte is ignored. A first byte found at index 4 and a third at
        /// index 1 give (char)(4*16+1), which is 'A'.
        /// </summary>
        private string Decrypt(byte[] iSource)
        {
            String _key = "7E3DA4F681B50C29";
            String _iv = "A79681FDC42BE350";
            string result="";

            // A trailing group shorter than three bytes is not read.
            for (int i = 0; i <= (iSource.Length - 3); i+=3)
            {
                int high = _key.IndexOf((char)iSource[i]);
                int low = _iv.IndexOf((char)iSource[i+2]);

                // A group is skipped when either of its bytes is missing from its table.
                if (high>=0) if (low>=0)
                    {
                        char xChar = (char)(high*16 + low);
                        switch (xChar)
                        {
                            // Line feeds and spaces are dropped and carriage returns become
                            // semicolons, so each CRLF line end turns into a single ';'.
                            case '\n': continue;
                            case ' ' : continue;
                            case '\r': result += ";"; continue;
                        }
                        result += xChar;
                    }
            }
            return result;

        }
        #endregion

        #region Proxy
        /// <summary>
        /// Builds the shared client from proxy.json. When IsActive equals UseProxy, a Type of
        /// AutoProxy selects a handler with default credentials, and any other or missing Type uses
        /// the manual Uri, Username and Password entries. A missing file or an inactive proxy gives
        /// a plain client.
        /// </summary>
        public void CheckProxyFile()
        {
            if (File.Exists(_proxyJson))
            {
                JObject proxyResponse = JObject.Parse(File.ReadAllText(_proxyJson));
                if (((int)(proxyResponse["IsActive"]) == UseProxy))
                {
                    if ((proxyResponse["Type"] != null) && ((int)(proxyResponse["Type"]) == AutoProxy))
                    {
                        Internet = CreateAutomaticProxy();
                    }
                    else
                    {
                        Internet = CreateManualProxy(proxyResponse["Uri"].ToString(), proxyResponse["Username"].ToString(), proxyResponse["Password"].ToString());
                    }
                }
                else
                {
                    Internet = new HttpClient();
                }
            } else
            {
                Internet = new HttpClient();
            }
        }

        public HttpClient CreateAutomaticProxy()
        {
            // This handler keeps its default proxy setting and only adds the current user's
            // credentials.
            return new HttpClient(new HttpClientHandler
            {
                UseDefaultCredentials = true
            });
        }

        /// <summary>
        /// Empty username and empty password together mean the proxy authenticates with the current
        /// user's default credentials; otherwise explicit credentials are attached.
        /// </summary>
        public HttpClient CreateManualProxy(string iProxyUri, string iUsername, string iPassword)
        {
            bool useDefaultCredentials = (iUsername.Length == 0) && (iPassword.Length == 0);
            var httpProxy = new WebProxy
            {
                Address = new Uri(iProxyUri),
                BypassProxyOnLocal = false,

                UseDefaultCredentials = useDefaultCredentials
            };

            if (!useDefaultCredentials)
            {
                httpProxy.Credentials = new NetworkCredential(iUsername, iPassword);
            }

            // The true argument makes the client dispose the handler along with itself.
            return new HttpClient(new HttpClientHandler { Proxy = httpProxy }, true);
        }

        #endregion Proxy

        #region Settingsfile
        /// <summary>
        /// Called by the three settings helpers on any exception, so a parse failure or a missing
        /// key moves the file aside and shows an error.
        /// </summary>
        private void SettingsFileCorrupt()
        {
            FileInfo fi = new FileInfo(_settingsJson);
            // The backup name is built from the current date and time with '.', '/' and ':'
            // replaced, since '/' and ':' cannot appear in a Windows file name. The original is
            // deleted after the copy, so the next read finds no settings.
            string newName = "settings_" + DateTime.Now.ToShortDateString().Replace('.', '_').Replace('/', '_') + "_" + DateTime.Now.ToLongTimeString().Replace(':', '_');
            newName = fi.DirectoryName + "\\" + newName + ".bak";
            File.Copy(_settingsJson, newName);
            File.Delete(_settingsJson);
            ShowError(I18N("MsgSettingsFailure"));
        }

        /// <summary>
        /// The fields are cleared first, so a missing or broken file leaves them empty. A missing
        /// key counts as corruption, because ToString on the null lookup throws.
        /// </summary>
        public void ReadSettingsFile()
        {
            LicenseInput.Text = "";
            SublicenseInput.Text = "";
            CustomerInput.Text = "";
            if (File.Exists(_settingsJson))
            {
                try
                {
                    JObject settingsResponse = JObject.Parse(File.ReadAllText(_settingsJson));
                    LicenseInput.Text = settingsResponse["License"].ToString();
                    SublicenseInput.Text = settingsResponse["Sublicense"].ToString();
                    CustomerInput.Text = settingsResponse["Customer"].ToString();
                }
                catch (Exception)
                {
                    SettingsFileCorrupt();
                }
            }
        }

        /// <summary>
        /// Returns the default when the file is missing or broken; a missing key also sets the file
        /// aside through SettingsFileCorrupt.
        /// </summary>
        private string GetSettingsFileParam(string iParam, string iDefault="")
        {
            string _value = iDefault;
            if (File.Exists(_settingsJson))
            {
                try
                {
                    JObject settingsResponse = JObject.Parse(File.ReadAllText(_settingsJson));
                    _value = settingsResponse[iParam].ToString();
                }
                catch (Exception)
                {
                    SettingsFileCorrupt();
                }
            }
            return _value;
        }

        /// <summary>
        /// Updates one key in place and reports success. False means the file was missing or
        /// unreadable, and SetLicenseStatus then rewrites the whole file.
        /// </summary>
        private bool SetSettingsFileParam(string iParam, string iValue)
        {
            bool _result = false;
            if (File.Exists(_settingsJson))
            {
                try
                {
                    JObject settingsResponse = JObject.Parse(File.ReadAllText(_settingsJson));
                    settingsResponse[iParam] = iValue;
                    string json = JsonConvert.SerializeObject(settingsResponse, Formatting.Indented);
                    File.WriteAllText(_settingsJson, json);
                    _result = true;
                }
                catch (Exception)
                {
                    SettingsFileCorrupt();
                }
            }
            return _result;
        }

        /// <summary>
        /// Overwrites settings.json with exactly these four keys, so any other keys are lost. If
        /// the INI file exists and has a USER section, the same three numbers are written there
        /// too, keeping both stores in agreement.
        /// </summary>
        public void SaveLicenseDetails(string iLicense=null, string iSublicense=null, string iCustomer = "0", string iIsActive = "0")
        {
            string _json = JsonConvert.SerializeObject(
                new Dictionary<string, string>() { 
                    { "License", iLicense},
                    { "Sublicense", iSublicense},
                    { "Customer", iCustomer},
                    { "IsActive", iIsActive } 
                }
                , Formatting.Indented);

            File.WriteAllText(_settingsJson, _json);

            if (File.Exists(_iniLicense2C))
            {
                FileIniDataParser parser = new FileIniDataParser();
                IniData data = parser.ReadFile(_iniLicense2C);
                if ((data["USER"])!=null)
                {
                    data["USER"]["LicenseNo"] = iLicense;
                    data["USER"]["SublicenseNo"] = iSublicense;
                    data["USER"]["CustomerNo"] = iCustomer;
                    parser.WriteFile(_iniLicense2C, data);
                }
            }
        }

        /// <summary>
        /// Changes only IsActive when the file can be updated; otherwise it recreates the file from
        /// the current field texts. It then refreshes the display.
        /// </summary>
        private void SetLicenseStatus(string iIsActive = "0")
        {
            if (!SetSettingsFileParam("IsActive", iIsActive))
            {
                SaveLicenseDetails(LicenseInput.Text, SublicenseInput.Text, CustomerInput.Text, iIsActive: iIsActive);
            }
            UpdateLicenseStatus(iIsActive);
        }

        /// <summary>
        /// With no argument the flag is read from settings.json. The status counts as active only
        /// when the flag is 1 and the licence file exists, so a flag of 1 without the file gives 0.
        /// An inactive result also deletes any leftover licence files.
        /// </summary>
        public void UpdateLicenseStatus(string iIsActive = null)
        {
            if ((iIsActive == null) && File.Exists(_settingsJson))
            {
                iIsActive = GetSettingsFileParam("IsActive", "0");
            }
            iIsActive = ((iIsActive == "1") && File.Exists(_licenseFile)) ? "1" : "0";
            if (iIsActive == "0")
            {
                DeleteLocalLicense();
                this.LicenseStatus.Text = I18N("MsgLicenseNone");
                EnableGetLicense(true);
            }
            else
            {
                this.LicenseStatus.Text = I18N("MsgLicenseActive");
                EnableGetLicense(false);
            }
        }
        /// <summary>
        /// An installation file seeds the settings only when they hold no licence number and the
        /// INI does not supply a complete one; it is deleted afterwards in either case. Without it,
        /// a missing settings file is created from the defaults with inactive status.
        /// </summary>
        public void CheckInstallationJson()
        {
            if (File.Exists(_installationJson))
            {
                JObject instResponse = JObject.Parse(File.ReadAllText(_installationJson));
                // Because of short-circuiting, the INI is consulted only when the settings hold no
                // licence number, and CheckLicenseIni itself writes the settings when it succeeds.
                if ((GetSettingsFileParam("License", "").Length == 0) && (!CheckLicenseIni()))
                {
                    SaveLicenseDetails(instResponse["LicenseNo"].ToString(), instResponse["SublicenseNo"].ToString(), instResponse["CustomerNo"].ToString());
                }
                File.Delete(_installationJson);
            } else if (!File.Exists(_settingsJson))
            {
                SaveLicenseDetails();
            }
        }

        /// <summary>
        /// Copies a complete USER section, with all three numbers non-empty, into settings.json
        /// marked active and returns true. A partial or missing section leaves the settings
        /// untouched.
        /// </summary>
        private bool CheckLicenseIni()
        {
            bool _isFound = false;
            if (File.Exists(_iniLicense2C))
            {
                FileIniDataParser parser = new FileIniDataParser();
                IniData data = parser.ReadFile(_iniLicense2C);
                KeyDataCollection _section = data["USER"];
                if (_section != null)
                {
                    string _lic = _section["LicenseNo"] ?? "";
                    string _sub = _section["SublicenseNo"] ?? "";
                    string _cust = _section["CustomerNo"] ?? "";
                    if ((_lic.Length > 0) && (_sub.Length > 0) && (_cust.Length > 0))
                    {
                        string _isActive="1";
                        SaveLicenseDetails(_lic, _sub, _cust, _isActive);
                        _isFound = true;
                    }
                }
            }
            return _isFound;
        }
        #endregion

        #region Visual
        /// <summary>
        /// True means no active licence: the inputs and the sublicence button are enabled, release
        /// is disabled and the indicator is red. False reverses all of this and shows a light green
        /// indicator.
        /// </summary>
        private void EnableGetLicense(bool iIsEnabled = true)
        {
            CustomerInput.IsEnabled = iIsEnabled;
            LicenseInput.IsEnabled = iIsEnabled;
            SublicenseInput.IsEnabled = iIsEnabled;
            SublicenseButton.IsEnabled = iIsEnabled;
            ReleaseLicenseButton.IsEnabled = !iIsEnabled;
            statusEllipse.Fill = iIsEnabled ? new SolidColorBrush(Colors.Red) : new SolidColorBrush(Colors.LightGreen);
            statusEllipse.Stroke = iIsEnabled ? new SolidColorBrush(Colors.Red) : new SolidColorBrush(Colors.LightGreen);
        }

        /// <summary>
        /// StartSync() marks the window busy and shows the refresh icon; StartSync(true) marks it
        /// ready and hides the icon, which is all StopSync does.
        /// </summary>
        public void StartSync(bool iIsReady = false)
        {
            IsReady = iIsReady;
            RefreshIcon.Visibility = iIsReady ? Visibility.Hidden : Visibility.Visible;
        }

        public void StopSync()
        {
            StartSync(true);
        }

        /// <summary>
        /// Matches running processes by the main program's name without its extension. Any match
        /// blocks the release and shows an explanatory message.
        /// </summary>
        private bool CheckRunningMainApplication()
        {
            bool _isRunning = false;
            if (Process.GetProcessesByName("ELEKTROMANAGER").Length != 0)
            {
                _isRunning = true;
                ShowInfo(I18N("MsgLicenseReleaseFailure"));
            }
            return _isRunning;
        }
        /// <summary>
        /// An empty message falls back to a generic try-again text.
        /// </summary>
        public void ShowError(string iError="")
        {
            if (iError == "")
            {
                iError = I18N("MsgErrorTryAgain");
            }
            MessageBox.Show(iError, I18N("MsgError"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void ShowInfo(string iMessage)
        {
            MessageBox.Show(iMessage, I18N("MsgInformation"),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        #endregion
    }
}
