/*
 * Manages stored server connections and general options on a settings page. Each time the page
 * appears, the connection list and the HTML option are read from the local database into a picker
 * and a toggle. Choosing a picker entry copies it into the input fields, which the Edit, Add and
 * Save buttons then show, fill and write back as an insert or an update. All buttons share one
 * click handler that branches on ClassId and uses a busy flag, so only one action runs at a time.
 * The connection test builds the communication ID in shared static state, checks the cloud server
 * and then sends a test instruction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MobileKasseReports.Classes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static MobileKasseReports.Classes.clsEvaluateInstructions;

namespace MobileKasseReports
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pSettings : ContentPage
    {
        /// <summary>
        /// InitializeComponent creates the XAML controls that every other member uses; any failure
        /// is rethrown unchanged.
        /// </summary>
        public pSettings()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Runs as async void, so callers continue before the lists arrive. Any exception while
        /// loading is caught and dropped, leaving the controls as they were.
        /// </summary>
        async void LoadSettings()
        {
            try
            {
                List<ConnectionItem> li = await staticVariables.Database.GetSettingsItemsAsync();
                if (li.Count > 0)
                {
                    pickerConnections.Title = "Verbindung auswählen";
                    btnTestConnection.IsEnabled = true;
                    // The source is cleared before the new list is bound, so the picker does not
                    // keep entries from an earlier load.
                    pickerConnections.ItemsSource = null;
                    pickerConnections.ItemsSource = li;
                }
                else
                {
                    // With no stored connection, both platform branches reset the picker, disable
                    // testing and editing and empty the fields; only the non-iOS branch also calls
                    // DeleteDatabase.
                    if (Device.RuntimePlatform == "iOS")
                    {
                        pickerConnections.Title = "Keine Verbindung vorhanden!";
                        pickerConnections.ItemsSource = null;
                        btnTestConnection.IsEnabled = false;
                        ClearEingabeFelder();
                        btnEdit.IsEnabled = false;
                    }
                    else
                    {
                        pickerConnections.Title = "Keine Verbindung vorhanden!";
                        pickerConnections.ItemsSource = null;
                        btnTestConnection.IsEnabled = false;
                        //Database herunterfahren, damit wichtiger Reset gemacht wird
                        //Anscheinend gibt es noch ein Garbageproblem mit SQLite :-(
                        staticVariables.Database.DeleteDatabase();
                        ClearEingabeFelder();
                        btnEdit.IsEnabled = false;
                    }
                }
                //Sonstige Settings
                List<AlgSettings> li2 = await staticVariables.Database.GetAlgSettingsItemsAsync();
                // Only the first general-settings row is used; it sets the HTML toggle and becomes
                // the shared AllgemeineSettings that saving writes back.
                if (li2.Count > 0)
                {
                    tglUseHtml.IsToggled = li2[0].UseHtml;
                    staticVariables.AllgemeineSettings = li2[0];
                }
            }
            catch (Exception)
            {
                //Anscheinend ein Android Bug: 
                //Laden des Layouts feuert diese Funktion -> keine Chance zu Laden
                //In den Einstellungen wird das vorher geladene Laden gelöscht !!! -> Lsg <- Programm beenden, dann wieder aufbauen
            }

        }

        /// <summary>
        /// Each time the page appears, the input area is hidden and Edit is disabled until a
        /// connection is picked again.
        /// </summary>
        protected override void OnAppearing()
        {
            stackVerbindung.IsVisible = false;
            // Not awaited, so the device ID and build lines below are set while the database is
            // still being read.
            LoadSettings();
            txtDeviceID.Text = cHelp.GetSerialNumber();

            btnEdit.IsEnabled = false;
            stackFkt.IsVisible = true;

            // The build string comes from the platform's registered IAppVersion implementation.
            var myBuild = DependencyService.Get<IAppVersion>().GetBuild();
            lblBuild.Text = "Build: " + myBuild;

            base.OnAppearing();
        }

        /// <summary>
        /// Callers do not await the dialog, so a handler that shows it and returns ends before the
        /// user taps OK.
        /// </summary>
        private async void ShowMessagebox(string message)
        {
            var alertconfig = new Acr.UserDialogs.AlertConfig()
            {
                Message = message,
                OkText = "OK",
                Title = "Hinweis"
            };
            await Acr.UserDialogs.UserDialogs.Instance.AlertAsync(alertconfig);
        }

        /// <summary>
        /// The busy flag is set by the click handler and cleared in its finally block;
        /// _selectedConnection holds the last picked or last saved connection.
        /// </summary>
        bool _isInAction = false;
        ConnectionItem _selectedConnection;
        AlgSettings _algSettings;

        private async void Button_Clicked(object sender, EventArgs e)
        {
            // A second click while an awaited action is running is ignored rather than queued.
            if(_isInAction)
            {
                return;
            }
            _isInAction = true;
            Button myCommand = (Button)sender;

            // The colour is kept so the finally block can restore it; red marks the button as
            // busy.
            var alteFarbe = myCommand.BackgroundColor;
            myCommand.IsEnabled = false;
            myCommand.BackgroundColor = Color.Red;
            try
            {
                myCommand.IsEnabled = false;

                //TESTCONNECTION-MR
                if (myCommand.ClassId == "TESTCONNECTION-MR")
                {
                    if (_selectedConnection == null)
                    {
                        ShowMessagebox("Bitte eine Verbindung auswählen, um diese zu testen!");
                        return;
                    }

                    // The channel client is reset before the workstation and the communication ID
                    // are changed below.
                    cDatenEneterChannel.Instance.ResetEneterClient();

                    staticVariables.WS = _selectedConnection.Workstation;
                    //Prefix und serialnumber to ID
                    if (!string.IsNullOrEmpty(_selectedConnection.ConnectionPrefix))
                    {
                        // The ID is the prefix, a hyphen and the device serial number; for
                        // example, prefix "AB" and serial "123" give "AB-123". Without a prefix it
                        // is the serial alone.
                        staticVariables.CommunicationID = _selectedConnection.ConnectionPrefix + "-" + cHelp.GetSerialNumber();
                    }
                    else
                    {
                        staticVariables.CommunicationID = cHelp.GetSerialNumber();
                    }
                    // Demo mode overrides any ID built above with a fixed demo ID.
                    if (_selectedConnection.UseDemo == true)
                    {
                        staticVariables.CommunicationID = "iosdemoid-0000-FFFF";
                    }

                    // The cloud check uses the communication ID just built, so in demo mode it
                    // checks the fixed demo ID.
                    int testResult = clsEvaluateInstructions.CheckCloudServerConnection(staticVariables.CommunicationID);
                    // Zero or less means the cloud server could not be reached; 1 and 2 only
                    // change the status text, and any other positive value leaves it as it is.
                    if (testResult <= 0)
                    {
                        ShowMessagebox("Keine Verbindung zum Server möglich! Bitte kontrollieren sie die Internetseinstellungen! Möglicherweise lässt die Firewall keine Verbindung zu!");
                        cDatenEneterChannel.Instance.ResetEneterClient();
                    }
                    else
                    {
                        if (testResult == 1)
                        {
                            lblStatus.Text = "Verbindung zu Cloudserver vorhanden! ID wurde registriert.";
                        }
                        if (testResult == 2)
                        {
                            lblStatus.Text = "Verbindung zu Cloudserver vorhanden! ID im System nicht hinterlegt.";
                        }
                    }

                    // Reached after the cloud check whatever its result, and sent with the serial
                    // number alone rather than the communication ID. "TIMEOUT" means the cash
                    // program did not answer, while a reply containing "TIMEOUT-CONNECTION" means
                    // the server was not reached.
                    var result = await SendInstAndEvaluate("TESTCONNECTION-MR", cHelp.GetSerialNumber(), this.Navigation, clsEvaluateInstructions.EvalMode.SendAndGet);
                    if (result == "TIMEOUT")
                    {
                        ShowMessagebox("Kassenprogramm antwortet nicht! Nochmals probieren!");
                        return;
                    }
                    if (result.Contains("TIMEOUT-CONNECTION"))
                    {
                        ShowMessagebox("Server ist nicht erreichbar! Keine Verbindung möglich!");
                        return;
                    }

                    ShowMessagebox("Verbindungsaufbau erfolgreich!");
                    return;
                }

                //SAVEDATA
                if (myCommand.ClassId == "SAVEDATA")
                {
                    // A fresh item is built from the input fields, IP, port, user and password
                    // included, which hold the selected entry's values when it is edited.
                    _selectedConnection = new ConnectionItem();
                    _selectedConnection.IpAdresse = IpEntry.Text;
                    // A port that is not a whole number is stored as 0, since TryParse sets the
                    // out value to 0 on failure.
                    int.TryParse(PortEntry.Text, out int port);
                    _selectedConnection.Port = port;
                    _selectedConnection.Username = txtUser.Text;
                    _selectedConnection.Password = txtPw.Text;
                    // The description and then the workstation must be non-empty. A missing one
                    // shows a message, focuses that field and returns before anything is written,
                    // and the finally block re-enables the button.
                    if (!String.IsNullOrEmpty(txtBezeichnung.Text))
                    {
                        _selectedConnection.Bezeichnung = txtBezeichnung.Text;
                    }
                    else
                    {
                        ShowMessagebox("Bitte Bezeichnung angeben!");
                        txtBezeichnung.Focus();
                        return;
                    }

                    if (!String.IsNullOrEmpty(WsEntry.Text))
                    {
                        _selectedConnection.Workstation = WsEntry.Text;
                    }
                    else
                    {
                        ShowMessagebox("Bitte Workstation angeben!");
                        WsEntry.Focus();
                        return;
                    }

                    try
                    {
                        // "0" marks a new entry, as set by ClearEingabeFelder, and leaves the new
                        // item's ID untouched; a non-numeric text falls back to 0.
                        if (txtID.Text != "0")
                        {
                            _selectedConnection.ID = int.Parse(txtID.Text);
                        }
                    }
                    catch (Exception)
                    {
                        _selectedConnection.ID = 0;
                    }
                    // The prefix is trimmed and uppercased, so " ab " is stored as "AB".
                    _selectedConnection.ConnectionPrefix = txtPrefix.Text.Trim().ToUpper();

                    _selectedConnection.UseDemo = tglDemo.IsToggled;

                    //Prefix und serialnumber to ID
                    if (!string.IsNullOrEmpty(_selectedConnection.ConnectionPrefix))
                    {
                        // Saving also sets the shared communication ID by the same rules as the
                        // connection test, so later sends use the ID of the entry just saved.
                        staticVariables.CommunicationID = _selectedConnection.ConnectionPrefix + "-" + cHelp.GetSerialNumber();
                    }
                    else
                    {
                        staticVariables.CommunicationID = cHelp.GetSerialNumber();
                    }

                    if (_selectedConnection.UseDemo == true)
                    {
                        staticVariables.CommunicationID = "iosdemoid-0000-FFFF";
                    }


                    //update oder save?
                    var gespeichertesItem = await staticVariables.Database.GetItemAsync(_selectedConnection.ID);
                    // The lookup by ID decides between insert and update, so editing a picked
                    // entry, which keeps its ID in txtID, replaces that row rather than adding a
                    // copy.
                    if (gespeichertesItem == null)
                    {
                        await staticVariables.Database.SaveSettingsItemAsync(_selectedConnection);
                    }
                    else
                    {
                        await staticVariables.Database.UpdateSettingsItemAsync(_selectedConnection);
                    }

                    //Sonstige Settings
                    staticVariables.AllgemeineSettings.UseHtml = tglUseHtml.IsToggled;

                    // General settings follow the same lookup pattern, keyed by the shared
                    // settings' ID, with the HTML toggle copied in first.
                    var gespeicherteAlgSettings = await staticVariables.Database.GetAlgSettingsItemAsync(staticVariables.AllgemeineSettings.ID);
                    if (gespeicherteAlgSettings == null)
                    {
                        await staticVariables.Database.SaveAlgSettingsItemAsync(staticVariables.AllgemeineSettings);
                    }
                    else
                    {
                        await staticVariables.Database.UpdateAlgSettingsItemAsync(staticVariables.AllgemeineSettings);
                    }
                    //Daten neu laden
                    LoadSettings();
                    // LoadSettings is not awaited, so the input area is hidden and the function
                    // buttons return while the list is still reloading.
                    stackFkt.IsVisible = true;
                    stackVerbindung.IsVisible = false;
                }
                //EDIT
                if (myCommand.ClassId == "EDIT")
                {
                    stackVerbindung.IsVisible = true;
                    stackFkt.IsVisible = false;
                }

                //ADD
                if (myCommand.ClassId == "ADD")
                {
                    ClearEingabeFelder();
                    stackVerbindung.IsVisible = true;
                    stackFkt.IsVisible = false;
                }

                //DEL
                if (myCommand.ClassId == "DELDATA")
                {
                    // Delete uses the last selected connection; once a row is deleted the input
                    // fields are cleared before the list is reloaded.
                    int result = await staticVariables.Database.DeleteSettingItemsAsync(_selectedConnection);
                    // A non-zero result means rows were removed, so the fields that showed the
                    // deleted entry are cleared; the list is reloaded either way.
                    if (result != 0)
                    {
                        ClearEingabeFelder();
                    }
                    //Daten neu laden
                    LoadSettings();
                }
            }
            catch (Exception ex)
            {
                // Errors from any branch, database calls included, are shown as a general message
                // instead of leaving the handler.
                ShowMessagebox("Allg. Fehler: " + ex.Message);
            }
            finally
            {
                // Also runs after the early returns in the branches, so the button is re-enabled,
                // its colour restored and the busy flag cleared in every case.
                myCommand.IsEnabled = true;

                myCommand.BackgroundColor = alteFarbe;
                _isInAction = false;
            }
        }

        /// <summary>
        /// Resets every connection field to the empty state and puts "0" in the ID field, which
        /// saving reads as a new entry; the demo toggle is not reset.
        /// </summary>
        private void ClearEingabeFelder()
        {
            txtID.Text = "0";
            txtBezeichnung.Text = "";
            IpEntry.Text = "";
            PortEntry.Text = "";
            txtUser.Text = "";
            txtPw.Text = "";
            WsEntry.Text = "";
            txtPrefix.Text = "";
        }

        private void pickerConnection_SelectedIndexChanged(object sender, EventArgs e)
        {
            Picker p = sender as Picker;

            // SelectedItem is null when no entry is selected; then Edit stays disabled and the
            // fields keep their previous values.
            _selectedConnection = p.SelectedItem as ConnectionItem;
            btnTestConnection.IsEnabled = true;
            btnEdit.IsEnabled = false;


            if (_selectedConnection != null)
            {
                btnEdit.IsEnabled = true;

                // The ID goes into txtID so that a later save updates this row instead of
                // inserting a new one.
                txtID.Text = _selectedConnection.ID.ToString();
                txtBezeichnung.Text = _selectedConnection.Bezeichnung;
                IpEntry.Text = _selectedConnection.IpAdresse;
                // Port is copied as text and read back as a number when saving.
                PortEntry.Text = _selectedConnection.Port.ToString();
                txtUser.Text = _selectedConnection.Username;
                txtPw.Text = _selectedConnection.Password;
                WsEntry.Text = _selectedConnection.Workstation;
                txtPrefix.Text = _selectedConnection.ConnectionPrefix;
                tglDemo.IsToggled = _selectedConnection.UseDemo;
            }
        }
    }
}
