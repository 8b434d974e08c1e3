/*
 * A WPF dialog that signs in with a customer number and password, lists that customer's licenses
 * from a server and shows the sublicenses of the chosen one. A free sublicense can then be claimed
 * through the main window. LookForLicenses builds a JSON request, and GetLicensesAsync posts it
 * and turns each license into a button. The first button is then clicked in code, which leads
 * through License_Click to GetSublicensesAsync and fills the grid. The IsReady flag, toggled by
 * StartSync and StopSync, keeps a second request from starting while one is running. Closing the
 * dialog always brings the main window back.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace license_client
{
    // CLASS: SubLicItem  => Teilnehmerlizenz
    public class SubLicItem
    {
        /// <summary>
        /// One grid row; Status holds localized text, which the OK logic compares against
        /// I18N("NotOccupied") rather than a flag.
        /// </summary>
        public SubLicItem(string iId, string iUsage, string iStatus)
        {
            Id = iId;
            Usage = iUsage;
            Status = iStatus;
        }
        public string Id { get; set; }
        public string Usage { get; set; }
        public string Status { get; set; }
    }

    // CLASS: SublicenseWindow
    public partial class SublicenseWindow : Window
    {
        /// <summary>
        /// True once the license panel holds at least one button; Window_Activated checks it so
        /// that each activation does not fetch again, and Window_Closing resets it.
        /// </summary>
        private bool _initializedLicenselist = false;
        private string _license;
        /// <summary>
        /// The license button currently shown in bold; License_Click un-bolds it before replacing
        /// it, so GetLicensesAsync sets it to the first button before its simulated click.
        /// </summary>
        private Button _selectedLicense;
        private SubLicItem _selectedSublicense = null;
        private MainWindow _mainWindow;

        // FUNCTION: I18N
        private string I18N(string iName)
        {
            return _mainWindow.I18N(iName);
        }

        /// <summary>
        /// False while a server request is running; LookForLicenses and License_Click do nothing
        /// until StopSync sets it back.
        /// </summary>
        private bool IsReady { get; set; } = true;

        // CONSTRUCTOR
        public SublicenseWindow() {
            // Only loads the XAML; _mainWindow stays unset, and I18N and the other handlers reach
            // through it.
            InitializeComponent();
        }

        // CONSTRUCTOR + Parameters
        public SublicenseWindow(MainWindow iMainWindow, string iCustomer) {
            // Has to be assigned before the I18N calls below, since I18N goes through the main
            // window.
            _mainWindow = iMainWindow;
            InitializeComponent();
            Title = I18N("sublicenseGroupBox");
            CustomerNoLbl.Content = I18N("customerLabel");
            PasswordLbl.Content = I18N("passwordLabel");
            rememberPasswordCheckbox.Content = I18N("rememberPassword");
            SearchButton.Content = I18N("searchButton");
            OKButton.Content = I18N("okButton");
            CancelButton.Content = I18N("cancelButton");
            LicenseGroupBox.Header = I18N("licenseGroupBox");
            SublicenseGroupBox.Header = I18N("sublicenseGroupBox");
            // Column indexes follow the column order declared in the XAML grid.
            SublicenseGrid.Columns[0].Header = I18N("reservation");
            SublicenseGrid.Columns[1].Header = I18N("sublicense");
            SublicenseGrid.Columns[2].Header = I18N("use");
            // A non-empty customer passed in replaces the stored one; an empty one falls back to
            // the customer saved in the main window.
            if (iCustomer.Length > 0) {
                CustomerInput.Text = iCustomer;
                _mainWindow.SavedCustomer = iCustomer;
            } else CustomerInput.Text = iMainWindow.SavedCustomer;
            PasswordInput.Password = iMainWindow.SavedPassword;
            rememberPasswordCheckbox.IsChecked = true;
            _initializedLicenselist = false;
            _mainWindow.CenterWindowOnScreen(this);
        }

        // EVENT: Window_Activated
        private void Window_Activated(object sender, EventArgs e) {
			// OK is disabled on every activation until a free sublicense is selected again; the
			// automatic search runs only when both fields are filled and no list is loaded yet.
			OKButton.IsEnabled = false;
			if ((CustomerInput.Text.Length > 0) && (PasswordInput.Password.Length > 0) && !_initializedLicenselist) LookForLicenses();
		}

        // EVENT: CustomerInput_KeyDown
        private void CustomerInput_KeyDown(object sender, KeyEventArgs e) {
            if(e.Key == Key.Return) LookForLicenses();
        }

        // EVENT: PasswordInput_KeyDown
        private void PasswordInput_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Return) LookForLicenses();
        }

        // EVENT: SearchButton_Click
        private void SearchButton_Click(object sender, RoutedEventArgs e) {
            // A checked box stores both customer and password in the main window, and an unchecked
            // one blanks both.
            if (rememberPasswordCheckbox.IsChecked == true) {
                _mainWindow.SavedPassword = PasswordInput.Password;
                _mainWindow.SavedCustomer = CustomerInput.Text;
            } else {
                _mainWindow.SavedPassword = "";
                _mainWindow.SavedCustomer = "";
            }
            LookForLicenses();
        }

        // EVENT: SublicenseGrid_SelectedCellsChanged
        private void SublicenseGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e) {
            SublicenseSelectCurrent();
        }

        // EVENT: Window_KeyDown
        private void Window_KeyDown(object sender, KeyEventArgs e) {
			if (e.Key == Key.Escape) Close();
            else if (e.Key.ToString() == "F1") {
                Hide();
                HelpWindow helpWindow = new HelpWindow(this);
                helpWindow.Show();
            }
        }

        // EVENT: CancelButton_Click
        private void CancelButton_Click(object sender, RoutedEventArgs e) {
            Close();
        }

        // EVENT: Window_Closing
        private void Window_Closing(object sender, CancelEventArgs e) {
            // The reset makes the next activation fetch again; the main window reappears however
            // this dialog closes, whether by Escape, Cancel or OK.
            _initializedLicenselist = false;
            _mainWindow.Show();
        }

        // EVENT: OKButton_Click
        private void OkButton_Click(object sender, RoutedEventArgs e) {
            // A claim is made only when the selected row's status text equals the localized "not
            // occupied" text; after GetLicense the settings file is read again.
            if (_selectedSublicense.Status == I18N("NotOccupied")) {
                _mainWindow.GetLicense(_license, _selectedSublicense.Id, CustomerInput.Text);
                _mainWindow.ReadSettingsFile();
                Close();
            } else { Close(); }
        }

        // FUNCTION: StartSync
        private void StartSync(bool iIsReady = false)
        {
            // StartSync(false) marks the dialog busy and shows RefreshIcon; StopSync calls
            // StartSync(true), which clears the flag and hides the icon.
            IsReady = iIsReady;
            RefreshIcon.Visibility = (iIsReady) ? Visibility.Hidden : Visibility.Visible;
        }

        // FUNCTION: StopSync
        private void StopSync() { StartSync(true); }

        // FUNCTION: LookForLicenses
        private void LookForLicenses() {
            if (IsReady)
            {
                StartSync(false);
                // The JSON is built by hand: JsonConvert.ToString escapes and quotes customer and
                // password, while ApplicationNo is placed between literal quotes. For example,
                // customer 12 gives {"I_CUSTOMER_NO":"12", ...}.
                string request = "{\"I_CUSTOMER_NO\":" + JsonConvert.ToString(CustomerInput.Text) +
                                ", \"I_PASSWORD\":" + JsonConvert.ToString(PasswordInput.Password) +
                                ", \"I_APPNO\":\"" + _mainWindow.ApplicationNo + "\"}";
                // Not awaited, because the method is async void; IsReady stays false until its
                // finally block runs.
                GetLicensesAsync(request);
            }
        }

        // FUNCTION: GetLicensesAsync
        private async void GetLicensesAsync(string iRequest) {
            try {
                // Old buttons are removed before the request, so an error leaves the panel empty.
                LicenseStackPanel.Children.Clear();
                // The JSON text travels as the single form field "request".
                var values = new Dictionary<string, string>() { { "request", iRequest } };
				var content = new FormUrlEncodedContent(values);
				var response = await _mainWindow.Internet.PostAsync(_mainWindow.GetLicensesUrl, content);
				var responseString = await response.Content.ReadAsStringAsync();
				JObject jsonObject = JObject.Parse(responseString);
				// Success is the string "200" in O_ERR; any other value shows the server's O_MSG.
				if (jsonObject["O_ERR"].ToString() == "200")
				{
					JArray JLicenses = (JArray)jsonObject["licenses"];
					AddLicensesToStackPanel(JLicenses);
				}
				else _mainWindow.ShowError(jsonObject["O_MSG"].ToString());
			} catch (HttpRequestException ex) {
                _mainWindow.ShowError(I18N("MsgVerifyConnection") + "\n\n" + ex.Message);
			} catch (Exception ex) {
                _mainWindow.ShowError(ex.Message);
			} finally {
                StopSync();
                // StopSync has to come first, because License_Click does nothing while IsReady is
                // false; the first license is then selected, which starts the sublicense fetch.
                _initializedLicenselist = (LicenseStackPanel.Children.Count > 0);
                if (_initializedLicenselist) {
                    _selectedLicense = (Button)LicenseStackPanel.Children[0];
                    License_Click(_selectedLicense, EventArgs.Empty);
                }
            }
        }

        // FUNCTION: AddLicensesToStackPanel
        private void AddLicensesToStackPanel(JArray iLicenses) {
            foreach (var license in iLicenses) {
                // A license without one of these keys throws inside the caller's try, and the
                // general catch shows that error.
                string sNo = license["f_no"].ToString();
                string LtName = license["lt_name"].ToString();
                string kindOfUse = license["l_kind_of_use"].ToString();
                TextBlock textBlock = new TextBlock() {
                    Text = string.Format("{0} {1}", LtName, sNo),
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center
                };
                // For example, name "Pro" with number 7 and a kind of use "Net" gives "Pro 7" and
                // then "Net" on a second line.
                if (kindOfUse.Length > 0) textBlock.Text = string.Format("{0}\n{1}", textBlock.Text, kindOfUse);
                // Tag carries the license number that License_Click sends to the server.
                Button licButton = new Button() {
                    Content = textBlock,
					Tag = sNo,
                    Width = LicenseStackPanel.Width - 260,
					Padding = new Thickness(5, 3, 5, 3)
				};
                // Thickness is a struct, so it is copied, changed and assigned back.
                Thickness margin = licButton.Margin;
                margin.Top = 10;
                licButton.Margin = margin;
				licButton.Click += new RoutedEventHandler(License_Click);
                LicenseStackPanel.Children.Add(licButton);
            }
        }

        // EVENT: License_Click
        private void License_Click(object sender, EventArgs e) {
			// The previous button goes back to normal weight, the clicked one turns bold, and its
			// Tag becomes _license.
			if (IsReady) {
				StartSync(false);
				_selectedLicense.FontWeight = FontWeights.Normal;
				Button button = (Button)sender;
                _selectedLicense = button;
                _selectedLicense.FontWeight = FontWeights.Bold;
                _license = button.Tag.ToString();
                string request = "{\"I_LICENSE_NO\":" + JsonConvert.ToString(_license) +
                                ", \"I_CUSTOMER_NO\":" + JsonConvert.ToString(CustomerInput.Text) +
                                ", \"I_PASSWORD\": " + JsonConvert.ToString(PasswordInput.Password) + "}";
                GetSublicensesAsync(request);
            }
        }

        // FUNCTION: GetSublicensesAsync
        private async void GetSublicensesAsync(string iRequest) {
			try {
                // Items are added one by one with no ItemsSource, so the grid can be cleared
                // directly.
                if (!SublicenseGrid.Items.IsEmpty) {
                    SublicenseGrid.Items.Clear();
                    SublicenseGrid.Items.Refresh();
                }
                // A retry happens only when the reply fails to parse, and an HTTP exception is not
                // retried. Trace: with attempt at 3 and 2, a failure sleeps 125 ms on the UI
                // thread and loops. At 1 the error is shown with the raw reply, the counter
                // reaches 0, and the null jsonObject skips processing.
                int attempt = 3;
                JObject jsonObject = null;
                do {
                    var values = new Dictionary<string, string>() { { "request", iRequest } };
                    var content = new FormUrlEncodedContent(values);
                    var response = await _mainWindow.Internet.PostAsync(_mainWindow.GetSublicensesUrl, content);
                    var responseString = await response.Content.ReadAsStringAsync();
                    try { jsonObject = JObject.Parse(responseString); } catch (Exception ex){
                        if (attempt == 1) _mainWindow.ShowError(I18N("MsgVerifyConnection") + "\n\n" + ex.Message + "\n\n" + responseString);
                        else Thread.Sleep(125);
                    }
                } while ((null == jsonObject) && (--attempt > 0));
                
				if (null != jsonObject) { 
					if (jsonObject["O_ERR"].ToString() == "200")
					{
						JArray jSublicenses = (JArray)jsonObject["sublicense-state"];
						AddSublicensesToGrid(jSublicenses);
					}
					else _mainWindow.ShowError(jsonObject["O_MSG"].ToString());
				}
			} catch (HttpRequestException ex) {
                _mainWindow.ShowError(I18N("MsgVerifyConnection") + "\n\n" + ex.Message);
			} catch (Exception ex) {
                _mainWindow.ShowError(ex.Message);
			} finally {
                StopSync();
            }
        }

        // FUNCTION: AddSublicensesToGrid
        private void AddSublicensesToGrid(JArray iSublicenses) {
            // f_occupied "0" maps to the localized "not occupied" text, and any other value to
            // "occupied".
            foreach (JToken jSublicense in iSublicenses.Children()) {
                JObject jsonObjSublicense = JObject.Parse(jSublicense.ToString());
                string occupied = (jsonObjSublicense["f_occupied"].ToString() == "0") ? I18N("NotOccupied") : I18N("Occupied");
                SubLicItem subLicItem = new SubLicItem(
                    jsonObjSublicense["f_no"].ToString(),
                    jsonObjSublicense["f_usage"].ToString(),
                    occupied
                );
                SublicenseGrid.Items.Add(subLicItem);
            }
            // The first row becomes current; only a single row enables OK here, while with several
            // rows OK waits for the grid's selection event.
            if (SublicenseGrid.Items.Count > 0) {
                SublicenseGrid.CurrentItem = SublicenseGrid.Items[0];
                _selectedSublicense = (SubLicItem)SublicenseGrid.CurrentItem;
            }
            if ((SublicenseGrid.Items.Count == 1) && (SublicenseGrid.CurrentItem != null))
                SublicenseSelectCurrent();
        }

        // FUNCTION: SublicenseSelectCurrent
        private void SublicenseSelectCurrent() {
            // An empty grid clears the selection; OK is enabled only for a selected row whose
            // status text equals the "not occupied" text.
            if (SublicenseGrid.Items.Count > 0)
                _selectedSublicense = (SubLicItem)SublicenseGrid.CurrentItem;
            else _selectedSublicense = null;
            OKButton.IsEnabled = (null != _selectedSublicense) && (_selectedSublicense.Status == I18N("NotOccupied"));
        }
    }
}
