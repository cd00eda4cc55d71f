/*
 * Drives the single reporting screen of a mobile client that talks to a remote cash-register
 * interface through instruction strings sent via clsEvaluateInstructions. Choosing a connection in
 * the picker runs InitConnection, which builds the communication id, checks the cloud server and
 * then runs a fixed handshake (TESTCONNECTION-MR, CHECKIFRUNNING, START). The page's public
 * methods ShowLogin, ShowReportSelection and ShowReport are not called within this page.
 * Button_Clicked dispatches every toolbar and button press by ClassId. The _isInAction flag keeps
 * a second press from starting while one is still running. Report files are fetched by
 * GetDocumentStream and shown in a single reused PageAuswertungen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using Xamarin.Forms;
using MobileKasseReports.Classes;
using Acr.UserDialogs;

namespace MobileKasseReports
{
	public partial class MainPage : ContentPage
	{
		/// <summary>
		/// Re-entry guard for Button_Clicked; it is also cleared on several early-return paths in
		/// the connection checks.
		/// </summary>
		bool _isInAction;
		/// <summary>
		/// Set only by ShowReportSelection and cleared by ShowLogin and InitConnection; it decides
		/// whether OnAppearing re-enables the report controls or resets the page and reloads the
		/// settings.
		/// </summary>
		bool _loginSuccessful;
		/// <summary>
		/// Set after a successful RESTART so that the next InitConnection polls CHECKIFRUNNING
		/// until the interface reports itself running.
		/// </summary>
		bool _kasseRestarted;
		bool _refreshSettings;

		/// <summary>
		/// Code typed in the login field; it is written to the connection's stored Code only once
		/// ShowReportSelection confirms the login.
		/// </summary>
		string _typedCode = "";
		string _confirmedPassword = "";
		/// <summary>
		/// True when ShowLogin sent the stored code automatically, so that ShowReportSelection does
		/// not write the code back over itself.
		/// </summary>
		bool _Autopassword;

		cArtAuswertung _selectedAuswertungItem;
		ConnectionItem _selectedConnection;
		cORGruppierung _selectedGruppierung;
		cORAusgabeart _selectedAusgabeart;

		/// <summary>
		/// Created on the first ShowReport and reused afterwards, so reports collected in one
		/// session stay in the same viewer page.
		/// </summary>
		PageAuswertungen _pageAuswertungen;


		public MainPage()
		{

			try
			{
				InitializeComponent();
			}
			catch (Exception)
			{
				throw;
			}

			// The Knz codes here (TA, BT, WG, AR, ZA) are what picker_SelectedIndexChanged, the
			// START branch and GetDocumentStream switch on, and they are sent as the instruction
			// name.
			pickerAuswertung.ItemsSource = (new List<cArtAuswertung>
			{
				new cArtAuswertung(0, "Tagesabschluss", "TA"),
				new cArtAuswertung(1, "Belegte Tische/Konten", "BT"),
				new cArtAuswertung(2, "Warengruppenstatistik", "WG"),
				new cArtAuswertung(3, "Artikelstatistik", "AR"),
				new cArtAuswertung(4, "Zahlungsaufstellung", "ZA")
			});

			// Index "K" means no grouping; the START branch sends it as an empty field.
			pickerGruppierung.ItemsSource = (new List<cORGruppierung>
			{
				new cORGruppierung("K", "keine Gruppierung"),
				new cORGruppierung("B", "nach Bediener"),
				new cORGruppierung("T", "nach Tisch/Konto"),
				new cORGruppierung("BT", "nach Bediener und Ti/Kto"),
				new cORGruppierung("TB", "nach Ti/Kto und Bediener")
			});
			// The Ausgabeart index is sent as a number, and pickerAusgabeart_SelectedIndexChanged
			// forbids picker position 0 whenever a grouping is chosen.
			pickerAusgabeart.ItemsSource = (new List<cORAusgabeart>
			{
				new cORAusgabeart(1, "Zeilen einzeln"),
				new cORAusgabeart(2, "Komprimiert pro Artikel"),
				new cORAusgabeart(3, "Nur Summen")
			});

			stackOffeneTischeAuswahl.IsVisible = false;

			// Each construction starts a new, empty list of collected reports; ShowReport appends
			// to it.
			staticVariables.SelAuswertungenListe = new List<SelectedAuswertung>();

            // Lets other code clear the remembered password by sending CLEARPASSWORD with a
            // MainPage sender.
            MessagingCenter.Subscribe<MainPage>(this, "CLEARPASSWORD", (sender) => {
                ClearPassword();
            });
        }

		async Task<bool> ReLoadSettings()
		{
			// Loads the saved connections. An empty result sends the user to the settings page,
			// because no connection can be chosen without one.
			var list = await staticVariables.Database.GetSettingsItemsAsync();

			if (list.Count > 0)
			{
                Device.BeginInvokeOnMainThread(() =>
                {
                    // The picker is cleared before the new list is assigned, and the old selection
                    // is restored afterwards if there was one. Clearing raises
                    // pickerConnection_SelectedIndexChanged with a null item, which that handler
                    // ignores.
                    pickerConnections.ItemsSource = null;
                    pickerConnections.ItemsSource = list;
                    pickerConnections.SelectedItem = null;
                    pickerConnections.SelectedIndex = -1;
                    if (_selectedConnection != null)
                    {
                        pickerConnections.SelectedItem = _selectedConnection;
                    }
                    
                });
			}
			else
			{
				await Navigation.PushAsync(new NavigationPage(new pSettings()));
			}

			// The general settings row, when present, holds flags such as UseHtml that
			// GetDocumentStream reads.
			var list2 = await staticVariables.Database.GetAlgSettingsItemsAsync();
			if (list2.Count > 0)
			{
				staticVariables.AllgemeineSettings = list2[0];
			}
			_refreshSettings = false;
			return true;
		}

		protected override async void OnAppearing()
		{
            _isInAction = false;
			// After a successful login, returning from a report page only re-enables the controls.
			// Otherwise the report and login areas are hidden and the settings are reloaded.
			if (_loginSuccessful)
			{
				stackConnection.IsEnabled = true;
				stackShowReport.IsEnabled = true;
			}
			else
			{
				stackReport.IsVisible = false;
				btnReports.IsEnabled = false;
				stackAnmeldung.IsVisible = false;
				await ReLoadSettings();
			}

			base.OnAppearing();

            _kasseRestarted = false;
        }

		/// <summary>
		/// Shows a modal alert and finishes only when the user dismisses it, so code that follows
		/// an awaited call runs after the alert is closed.
		/// </summary>
		private async Task<bool> ShowMessagebox(string message)
		{
			var al = new AlertConfig();
			al.Message = message;
			al.OkText = "OK";
			al.Title = "Hinweis";

			await UserDialogs.Instance.AlertAsync(al);
			return true;
		}

		private string GetDateFromDateTime(DateTime d)
		{
			// Builds a yyMMdd string from the year minus 2000 and the zero-padded month and day. A
			// year of 2009 becomes 09 and a month of 3 becomes 03. Only years 2000 to 2099 give
			// six characters.
			return string.Format("{0:D2}", d.Year - 2000) + string.Format("{0:D2}", d.Month) + string.Format("{0:D2}", d.Day);
		}

		private async Task InitConnection()
		{
			try
			{
				// The device serial is the base of the communication id that every later
				// instruction uses.
				var serial = cHelp.GetSerialNumber();
				if (string.Equals(Device.RuntimePlatform, "Android", StringComparison.OrdinalIgnoreCase))
				{
					UserDialogs.Instance.ShowLoading("Synchronisiere Mobile Reports mit Server...", MaskType.Black);
				}
				await Task.Delay(300);
				// Grey marks the connection as not yet confirmed; the label turns green only at
				// the end of a full handshake.
				lblConnectionName.TextColor = Color.LightGray;
                // With no connection selected the method does nothing except hide the loading
                // indicator in finally.
                if (_selectedConnection != null)
                {
                    if (!string.IsNullOrEmpty(_selectedConnection.ConnectionPrefix))
                    {
                        // A prefix yields "prefix-serial". A demo connection then replaces the id
                        // with a fixed demo id.
                        staticVariables.CommunicationID = _selectedConnection.ConnectionPrefix + "-" + serial;
                    }
                    else
                    {
                        staticVariables.CommunicationID = serial;
                    }
                    if (_selectedConnection.UseDemo)
                    {
                        staticVariables.CommunicationID = "iosdemoid-0000-FFFF";
                    }

                    // Any previous login is dropped before the new connection is tested.
                    _loginSuccessful = false;
                    staticVariables.WS = _selectedConnection.Workstation;

                    var checkResult = await CheckOrResetConnection();
                    // CheckOrResetConnection has already shown the reason and cleared _isInAction.
                    if (!checkResult) return; //Check or reset has encountered an error -> error is displayed in the method

                    // Exact "TIMEOUT" means the register program did not answer. An answer
                    // containing "TIMEOUT-CONNECTION" means the server itself is unreachable.
                    var antwort = await clsEvaluateInstructions.SendInstAndEvaluate("TESTCONNECTION-MR", staticVariables.CommunicationID, Navigation, clsEvaluateInstructions.EvalMode.SendAndGet);
                    await Task.Delay(250);
                    if (antwort == "TIMEOUT")
                    {
                        await ShowMessagebox("Kassenprogramm antwortet nicht! Nochmals probieren!");
                        _isInAction = false;
                        UserDialogs.Instance.HideLoading();
                        return;
                    }
                    else if (antwort.Contains("TIMEOUT-CONNECTION"))
                    {
                        await ShowMessagebox("Server ist nicht erreichbar! Keine Verbindung möglich!");
                        _isInAction = false;
                        return;
                    }
                    try
                    {
                        if (_kasseRestarted)
						{
							// After a restart, CHECKIFRUNNING is repeated, each round followed by
							// a 250 ms pause, until the answer is exactly ISRUNNING. No other
							// answer ends the loop.
							bool checking = true;
							while (checking)
							{
								antwort = await clsEvaluateInstructions.SendInstAndEvaluate("CHECKIFRUNNING", "", Navigation, clsEvaluateInstructions.EvalMode.SendAndGet);
								await Task.Delay(250);
								if (antwort == "ISRUNNING")
								{
									checking = false;
								}
							}

							_kasseRestarted = false;
							
						}
						else
						{
							// In the normal path a single check is made. NOTRUNNING aborts and
							// clears the connection picker so the user must choose again.
							antwort = await clsEvaluateInstructions.SendInstAndEvaluate("CHECKIFRUNNING", "", Navigation, clsEvaluateInstructions.EvalMode.SendAndGet);
							await Task.Delay(250);
							if (antwort == "NOTRUNNING")
							{
								await ShowMessagebox("Kasseninterface ist nicht gestartet! Bitte wenden sie sich an ihren Händler!");
								_isInAction = false;
								pickerConnections.SelectedIndex = -1;
								return;
							}
						}
                        // START can answer STARTAPP. In that case a second, receive-only call
                        // waits for the real result, which then goes through the same checks
                        // below.
                        var result = await clsEvaluateInstructions.SendInstAndEvaluate("START", "", Navigation, clsEvaluateInstructions.EvalMode.SendAndGet);
						await Task.Delay(250);

						if (result == "STARTAPP")
						{
							result = await clsEvaluateInstructions.SendInstAndEvaluate("STARTAPP", "", Navigation, clsEvaluateInstructions.EvalMode.OnlyGet);
						}


						if (result == "NOFILE")
						{
							await ShowMessagebox("Es ist kein File vorhanden! Nochmals probieren!");
							return;
						}
						else if (result == "TIMEOUT")
						{
							await ShowMessagebox("Kassenprogramm antwortet nicht! Nochmals probieren!");
							return;
						}
                        else if (result == "TIMEOUT-CONNECTION")
                        {
                            await ShowMessagebox("Kassenprogramm antwortet nicht! Nochmals probieren!");
                            return;
                        }
						// Any result other than the listed error strings counts as success.
						lblConnectionName.TextColor = Color.Green;
						return;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
            catch (Exception ex2)
            {
                await ShowMessagebox("Allg. Fehler: " + ex2.Message);
            }
            finally
			{
                // Runs on every exit path, including the early returns, so the Android loading
                // overlay shown at the start is always removed.
                if (Device.RuntimePlatform == "Android")
                {
                    UserDialogs.Instance.HideLoading();
                }
            }
		}

		async void Button_ClickedTest(object sender, EventArgs e)
		{
			// Result codes as used here: zero or below means no server, 2 means the server is
			// reached but the register data is not. Any other value goes on to the channel's own
			// check.
			var nConnectionResult = clsEvaluateInstructions.CheckCloudServerConnection(staticVariables.CommunicationID);
			if (nConnectionResult <= 0)
			{
				await ShowMessagebox("Keine Verbindung zum Server möglich! Bitte kontrollieren sie die Internetseinstellungen! Möglicherweise lässt die Firewall keine Verbindung zu!");
				_isInAction = false;
				return;
			}
			else if (nConnectionResult == 2)
			{
				await ShowMessagebox("Verbindung zum CloudServer vorhanden! Zugriff auf Kassendaten noch nicht möglich! Möglicherweise ist das Interface beendet oder noch nicht synchron. Bitte probieren sie es später nochmals (ca. 30 Sekunden)");
				_isInAction = false;
				return;
			}

			cDatenEneterChannel.Instance.CheckCloudServerConnection(staticVariables.CommunicationID);
		}

		async void Button_Clicked(object sender, EventArgs e)
		{
			try
			{
				// A press that arrives while another is still running is ignored, not queued.
				if (!_isInAction)
				{
					_isInAction = true;

					String btn = "";
					String idiom = "";

					// Toolbar items, Syncfusion buttons and plain buttons all carry their action
					// name in ClassId.
					if (sender is ToolbarItem)
					{
						btn = (sender as ToolbarItem).ClassId;
					}
					else if (sender is Syncfusion.XForms.Buttons.SfButton)
					{
						btn = (sender as Syncfusion.XForms.Buttons.SfButton).ClassId;
					}
					else
					{
						btn = (sender as Button).ClassId;
					}

					// The idiom flag is sent with every report request: "1" for tablets, "0" for
					// phones and any other device type.
					switch (Device.Idiom)
					{
						case TargetIdiom.Phone:
							idiom = "0";
							break;
						case TargetIdiom.Tablet:
							idiom = "1";
							break;
						default:
							idiom = "0";
							break;
					}

					try
					{
						if (btn == "REFRESH")
						{
							// REFRESH re-runs the whole connection handshake for the currently
							// selected connection.
							_refreshSettings = true;
							await InitConnection();
						}
						else if (btn == "LOGOUT")
						{
							if (_loginSuccessful)
							{
								// Logout clears the stored code so no automatic login happens next
								// time. It then sends the "C" instruction to the interface.
								_selectedConnection.Code = "";
								_typedCode = "";
								_confirmedPassword = "";
								try
								{
									if (staticVariables.Database != null)
									{
										// The database update is started but not awaited, and any
										// exception from it is discarded.
										staticVariables.Database.UpdateSettingsItemAsync(_selectedConnection);
									}
								}
								catch (Exception) { }
								await clsEvaluateInstructions.SendInstAndEvaluate("C", "", Navigation, clsEvaluateInstructions.EvalMode.SendAndGet);
							}
							else
							{
								await ShowMessagebox("Sie sind schon abgemeldet!");
							}
						}
						else if (btn == "CODE")
						{
							string antwort;

							// The literal text "restart" is taken as a command rather than a code.
							// On RESTART-OK, the next InitConnection waits until the interface
							// reports itself running.
							if (txtAnmeldung.Text == "restart")
							{
								antwort = await clsEvaluateInstructions.SendInstAndEvaluate("RESTART", "", Navigation, clsEvaluateInstructions.EvalMode.SendAndGet);
								if (antwort == "RESTART-OK")
								{
									await ShowMessagebox("Das Interface wurde neu gestartet");
									_kasseRestarted = true;
									await InitConnection();
								}
							}
							else
							{
								// The typed code is sent as the instruction itself. It is kept in
								// _typedCode so ShowReportSelection can store it if the login is
								// accepted.
								_typedCode = txtAnmeldung.Text;
								antwort = await clsEvaluateInstructions.SendInstAndEvaluate(txtAnmeldung.Text, "", Navigation, clsEvaluateInstructions.EvalMode.SendAndGet);
							}

						}
                        else if (btn == "SETTINGS")
                        {
                            // Leaving for settings logs out first, so the stored code is cleared
                            // the same way as with LOGOUT.
                            if (_loginSuccessful)
                            {
                                _selectedConnection.Code = "";
                                _typedCode = "";
                                _confirmedPassword = "";
                                await clsEvaluateInstructions.SendInstAndEvaluate("C", "", Navigation, clsEvaluateInstructions.EvalMode.SendAndGet);
                            }

                            _refreshSettings = true;
                            await Navigation.PushAsync(new NavigationPage(new pSettings()));
                        }
						else if (btn == "SHOWREPORTS")
						{
							ShowReportBisher();
							_isInAction = false;
						}
						else if (btn == "START")
						{
							string ergString = "";

							if (_selectedAuswertungItem != null)
							{
								// Both control areas are locked for the duration of the request.
								// Failed validation and the TA path unlock them at once; the BT
								// and range branches leave them locked after a send until
								// ShowReport or an exception unlocks them.
								stackConnection.IsEnabled = false;
								stackShowReport.IsEnabled = false;
								_selectedAuswertungItem.ConnectionName = _selectedConnection.Bezeichnung;

								string von = GetDateFromDateTime(datVon.Date);
								string bis = GetDateFromDateTime(datBis.Date);


								if (_selectedAuswertungItem.Knz == "BT")
								{
									string toggled = "0";
									if (tglSammeltische.IsToggled)
									{
										toggled = "1";
									}

									string gruppierung = "";
									if (_selectedGruppierung.Index != "K")
									{
										gruppierung = _selectedGruppierung.Index;
									}
									// The format is idiom|grouping|Ausgabeart|toggle. A tablet
									// with grouping B, Ausgabeart 2 and the Sammeltische switch on
									// gives "1|B|2|1". A phone with grouping K, Ausgabeart 1 and
									// the switch off gives "0||1|0".
									ergString = idiom + "|" + gruppierung + "|" + _selectedAusgabeart.Index.ToString() + "|" + toggled;

									await clsEvaluateInstructions.SendInstAndEvaluate(_selectedAuswertungItem.Knz, ergString, Navigation, clsEvaluateInstructions.EvalMode.SendAndGet);

									UserDialogs.Instance.HideLoading();

								}
								else
                            		if (_selectedAuswertungItem.Knz == "TA")
								{
									// The daily closing only accepts a day before today, so today
									// itself is refused.
									if (datVon.Date >= DateTime.Today)
									{
										await ShowMessagebox("Das Datum muss kleiner als das Tagesdatum sein!");
										stackConnection.IsEnabled = true;
										stackShowReport.IsEnabled = true;
									}
                                    else
                                    {
                                        // The daily closing covers a single day, so both von and
                                        // bis come from the from-date, and the hidden to-date is
                                        // ignored.
                                        von = GetDateFromDateTime(datVon.Date);
                                        bis = GetDateFromDateTime(datVon.Date);
										stackConnection.IsEnabled = true;
										stackShowReport.IsEnabled = true;

										ergString = von + "|" + bis + "|" + idiom;

										await clsEvaluateInstructions.SendInstAndEvaluate(_selectedAuswertungItem.Knz, ergString, Navigation, clsEvaluateInstructions.EvalMode.SendAndGet);
										UserDialogs.Instance.HideLoading();
									}
								}
								else
								{
									// Range reports need von no later than bis, and neither may
									// lie in the future. DatePicker dates are at midnight, so
									// today passes the comparison with DateTime.Now, while
									// tomorrow does not.
									if (datVon.Date > datBis.Date)
									{
										await ShowMessagebox("Das Bis-Datum muss größer als das Von-Datum sein!");
										stackConnection.IsEnabled = true;
										stackShowReport.IsEnabled = true;
									}
									else
									if ((datVon.Date > DateTime.Now) || (datBis.Date > DateTime.Now))
									{
										// Both checks run separately, so two alerts appear in turn
										// when both dates are in the future.
										if (datVon.Date > DateTime.Now)
										{
											await ShowMessagebox("Das Von-Datum " + this.datVon.Date.ToShortDateString() + " ist größer als das aktuelle Datum!");
										}

										if (datBis.Date > DateTime.Now)
										{
											await ShowMessagebox("Das Bis-Datum " + this.datBis.Date.ToShortDateString() + " ist größer als das aktuelle Datum!");
										}
										stackConnection.IsEnabled = true;
										stackShowReport.IsEnabled = true;
									}
									else
									{
										// The range parameters are yyMMdd|yyMMdd|idiom, built from
										// both pickers.
										ergString = von + "|" + bis + "|" + idiom;

										await clsEvaluateInstructions.SendInstAndEvaluate(_selectedAuswertungItem.Knz, ergString, Navigation, clsEvaluateInstructions.EvalMode.SendAndGet);
										UserDialogs.Instance.HideLoading();
									}
								}
							}
							else
							{
								await ShowMessagebox("Bitte eine Auswertung auswählen!");
							}
						}
					}
					catch (Exception ex)
					{
						stackConnection.IsEnabled = true;
						stackShowReport.IsEnabled = true;
						await ShowMessagebox("Allg. Fehler: " + ex.Message);
					}
					finally
					{
						// Always releases the re-entry guard, whether the action succeeded, failed
						// validation or threw.
						_isInAction = false;
					}
				}
			}catch (Exception)
			{
			}
		}

		void picker_SelectedIndexChanged(object sender, EventArgs e)
		{
			var picker = sender as Picker;

			_selectedAuswertungItem = picker.SelectedItem as cArtAuswertung;

			if (_selectedAuswertungItem != null)
			{
				btnReports.IsVisible = true;
				btnReports.IsEnabled = true;
				// TA shows only the from-date. BT shows the grouping and output options instead of
				// dates. Every other report shows both dates.
				if (_selectedAuswertungItem.Knz == "TA")
				{
					stackOffeneTischeAuswahl.IsVisible = false;
					gridDatum.IsVisible = true;
					datBis.IsVisible = false;
					lblDatBis.IsVisible = false;
					datVon.IsVisible = true;
					lblDatVon.IsVisible = true;
				}
				else if (_selectedAuswertungItem.Knz == "BT")
				{
					// Resetting both pickers to position 0 raises their change handlers, so
					// grouping K and Ausgabeart 1 become the selected objects used by the START
					// branch.
					pickerGruppierung.SelectedIndex = 0;
					pickerAusgabeart.SelectedIndex = 0;
					stackOffeneTischeAuswahl.IsVisible = true;
					gridDatum.IsVisible = false;
				}
				else
				{
					stackOffeneTischeAuswahl.IsVisible = false;
					gridDatum.IsVisible = true;
					datBis.IsVisible = true;
					datVon.IsVisible = true;
					lblDatVon.IsVisible = true;
					lblDatBis.IsVisible = true;
				}
			}
		}

		void pickerGruppierung_SelectedIndexChanged(object sender, EventArgs e)
		{
			var picker = sender as Picker;

			_selectedGruppierung = picker.SelectedItem as cORGruppierung;


			// Any real grouping forces the Ausgabeart to position 1, "Komprimiert pro Artikel".
			// That picker stays enabled in both cases.
			if (_selectedGruppierung.Index == "K")
			{
				pickerAusgabeart.IsEnabled = true;
			}
			else
			{
				pickerAusgabeart.IsEnabled = true;
				pickerAusgabeart.SelectedIndex = 1;
			}
		}

		async void pickerAusgabeart_SelectedIndexChanged(object sender, EventArgs e)
		{
			var picker = sender as Picker;
			var index = picker.SelectedIndex;

			_selectedAusgabeart = picker.SelectedItem as cORAusgabeart;

			if (_selectedGruppierung != null && _selectedAusgabeart != null)
			{
				// Position 0, "Zeilen einzeln", is refused while a grouping is active. Setting
				// position 1 raises this handler again, and that second pass is accepted.
				if (_selectedGruppierung.Index != "K" && index == 0)
				{
					pickerAusgabeart.SelectedIndex = 1;
					await ShowMessagebox("Diese Auswahl ist nicht gültig. Bitte ändern sie diese Auswahl.");
				}
			}
		}

		async void pickerConnection_SelectedIndexChanged(object sender, EventArgs e)
		{
            var picker = sender as Picker;

            var selectedItem = picker.SelectedItem as ConnectionItem;

            // Null selections, such as those caused by ReLoadSettings clearing the picker, do not
            // start a connection.
            if (selectedItem != null)
            {
                _selectedConnection = selectedItem;

                await InitConnection();
            }
		}

        private SelectedAuswertung GetDocumentStream()
		{
			if (_selectedAuswertungItem != null)
			{
				string fileType = ".pdf";
				if (staticVariables.AllgemeineSettings.UseHtml)
				{
					fileType = ".html";
				}

				// The file name is the report code, the workstation and the extension. For
				// example, WG with workstation 3 and PDF output gives "WG3.pdf".
				var fileName = _selectedAuswertungItem.Knz + staticVariables.WS + fileType;

				byte[] arrayPdf = clsEvaluateInstructions.GetBytesFromFileMfServer(fileName);

				if (arrayPdf != null)
				{
					MemoryStream memStreamPdf = new MemoryStream(arrayPdf);
					var auswertungSelected = new SelectedAuswertung();
					auswertungSelected.ArtAuswertung = _selectedAuswertungItem;

					// The caption differs by report type: BT is marked as current, TA carries its
					// single date, and range reports show the from-date as day.month followed by
					// the short to-date.
					switch (_selectedAuswertungItem.Knz)
					{
						case "BT":
							auswertungSelected.Text = _selectedAuswertungItem.Knz + " " + _selectedAuswertungItem.ConnectionName + " aktuell";
							break;
						case "TA":
							auswertungSelected.Text = _selectedAuswertungItem.Knz + " " + _selectedAuswertungItem.ConnectionName + " " + this.datVon.Date.ToShortDateString();
							break;
						default:
							auswertungSelected.Text = _selectedAuswertungItem.Knz + " " + _selectedAuswertungItem.ConnectionName + " " + this.datVon.Date.ToString("dd.MM") + "-" + this.datBis.Date.ToShortDateString();
							break;
					}

					// On Android with HTML output, the document is also read into a string for an
					// HTML view.
					if (staticVariables.AllgemeineSettings.UseHtml && Device.RuntimePlatform == "Android")
					{
						StreamReader sr = new StreamReader(memStreamPdf);
						auswertungSelected.HtmlViewString = sr.ReadToEnd();
					}

					auswertungSelected.DocumentStream = memStreamPdf;

					return auswertungSelected;
				}
				else
				{
					return null;
				}
			}

			return null;
		}

		public async void ShowReport()
		{
			try
			{
				if (_selectedAuswertungItem != null)
				{
					// GetDocumentStream returns null when no file came back, and that null is
					// still added to the list and passed to PageAuswertungen.
					var pdfDoc = GetDocumentStream();

					if (staticVariables.SelAuswertungenListe != null)
					{
						staticVariables.SelAuswertungenListe.Add(pdfDoc);
					}

					// Only one viewer page exists. Later reports replace its current selection and
					// turn off the reports-only mode before the page is pushed again.
					if (_pageAuswertungen == null)
					{
						_pageAuswertungen = new PageAuswertungen();

						_pageAuswertungen.AktuelleSelektion = pdfDoc;

						await Navigation.PushAsync(new NavigationPage(_pageAuswertungen));
					}
					else
					{
						_pageAuswertungen.AktuelleSelektion = pdfDoc;
						_pageAuswertungen.OnlyReportsShown = false;

						await Navigation.PushAsync(new NavigationPage(_pageAuswertungen));
					}
				}

				// The OK instruction is sent even when no report item is selected, and the locked
				// control areas are unlocked afterwards.
				await clsEvaluateInstructions.SendInstAndEvaluate("OK", "", Navigation, clsEvaluateInstructions.EvalMode.SendAndGet);
				stackConnection.IsEnabled = true;
				stackShowReport.IsEnabled = true;
			}
			catch (Exception ex)
			{
				await DisplayAlert("Fehler bei ShowReport", "Error: " + ex.Message, "OK");
			}
		}

		public async void ShowReportBisher()
		{
			// Shows the reports collected so far without a new one. Nothing happens if no report
			// was opened yet in this page's lifetime.
			if (_pageAuswertungen != null)
			{
				_pageAuswertungen.AktuelleSelektion = null;
				_pageAuswertungen.OnlyReportsShown = true;

				if (!Navigation.NavigationStack.Contains(_pageAuswertungen))
				{
					await Navigation.PushAsync(new NavigationPage(_pageAuswertungen));
				}
				// Runs after any push, so the viewer is cleared both when newly shown and when
				// already on the stack.
				_pageAuswertungen.ClearReportInViewerHistory();

				stackShowReport.IsEnabled = true;
			}
		}


		public void ShowReportSelection()
		{
            try
            {
                // Only a code typed by hand is stored on the connection. An automatic login
                // already used the stored code.
                if (!_Autopassword)
                {
                    _selectedConnection.Code = _typedCode;
                    _confirmedPassword = _typedCode;
                    if (staticVariables.Database != null)
                    {
                        staticVariables.Database.UpdateSettingsItemAsync(_selectedConnection);
                    }
                }
            }
            catch (Exception)
            {

            }

            // From here on, OnAppearing only re-enables controls instead of reloading the
            // settings.
            _loginSuccessful = true;

				stackReport.IsVisible = true;
				stackAnmeldung.IsVisible = false;
				stackShowReport.IsEnabled = true;
				btnReports.IsVisible = true;
				btnReports.IsEnabled = true;

				stackConnection.IsEnabled = true;
				stackShowReport.IsEnabled = true;
		}

		public async void ShowLogin()
		{
			// Resets the page to the login state, with both dates set to today and no report
			// selected.
			stackAnmeldung.IsVisible = true;
			_loginSuccessful = false;

            stackReport.IsVisible = false;
			stackOffeneTischeAuswahl.IsVisible = false;
            datVon.Date = DateTime.Now;
            datBis.Date = DateTime.Now;
            txtAnmeldung.Text = string.Empty;
            txtAnmeldung.Focus();
            pickerAuswertung.SelectedIndex = -1;

            // A stored code is sent straight away as the login instruction. An empty code leaves
            // the user to type one and press the CODE button.
            if (!string.IsNullOrEmpty(_selectedConnection.Code))
            {
                //Login automatisch
                _Autopassword = true;
				await clsEvaluateInstructions.SendInstAndEvaluate(_selectedConnection.Code, "", Navigation, clsEvaluateInstructions.EvalMode.SendAndGet);
            }
            else
            {
                //Login muss eingegeben werden
                _Autopassword = false;
			}
        }

        /// <summary>
        /// Forgets both the typed and the stored code and turns off automatic login. It only
        /// changes the connection object in memory and does not write it to the database.
        /// </summary>
        public void ClearPassword()
        {
            _typedCode = "";
            _confirmedPassword = "";
            _selectedConnection.Code = "";
            _Autopassword = false;
        }

		public async Task<bool> CheckOrResetConnection()
		{
			var nConnectionResult = clsEvaluateInstructions.CheckCloudServerConnection(staticVariables.CommunicationID);
			// Codes zero or below and 3 also reset the channel client so the next attempt starts a
			// fresh connection. Code 2 keeps the client, because the server is reachable. Every
			// other code counts as usable.
			if (nConnectionResult <= 0)
            {
                await ShowMessagebox("Keine Verbindung zum Server möglich! Bitte kontrollieren sie die Internetseinstellungen! Möglicherweise lässt die Firewall keine Verbindung zu!");
                _isInAction = false;
                cDatenEneterChannel.Instance.ResetEneterClient();
                return false;
            }
            else if (nConnectionResult == 2)
            {
                await ShowMessagebox("Verbindung zum CloudServer vorhanden! Zugriff auf Kassendaten noch nicht möglich! Möglicherweise ist das Interface beendet oder noch nicht synchron. Bitte probieren sie es später nochmals (ca. 30 Sekunden)");
                _isInAction = false;
                return false;
            }
			else if (nConnectionResult == 3)
			{
				await ShowMessagebox("Verbindungsaufbau zum Server ist fehlgeschlagen! Kontrollieren sie die Internetverbindung oder probieren sie es etwas später nocheinmal!");
				_isInAction = false;
				cDatenEneterChannel.Instance.ResetEneterClient();
				return false;
			}
			return true;
		}
	}
}
