/*
 * Abstract base for the form's views: it holds the form that every subclass reads and writes, and
 * declares the Open and Close each view implements. It also supplies shared helpers that adjust
 * the form. These cover enabling controls around a read, the select-mode numeric fields, the
 * reader picture and GPIO boxes chosen by model name, and the tabs, groups, link-mode list and
 * antenna names chosen by module type. UpdateConnectedAntennas recolours the antenna status labels
 * through Invoke on the form's thread and reports whether a sequenced antenna is disconnected.
 */
using System;
using System.Linq;
using System.Windows.Forms;

using RFID;

namespace rfid_console
{

	/// <summary>
	/// Base class for the application views. Sets the visibility and enabled state of the controls on the form.
	/// </summary>
	public abstract class View
	{
		/// <summary>
		/// Subclasses pass false to their base so only the base's setup steps run, without ticking
		/// its menu item or selecting its tab.
		/// </summary>
		public abstract void Open(bool activate=true);
		public abstract void Close();
		
		// Reference to interact with available fields and methods. 
		protected JalraLia jalraLiaForm = null;
		
		/// <summary>
		/// Every Open and Close override dereferences the form stored here.
		/// </summary>
		public View(JalraLia theForm)
		{
			this.jalraLiaForm = theForm;
		}
		
		/// <summary>
		/// This method sets the enabled state of Controls on Tabs/Form.
		/// </summary>
		/// <param name="running">true to enable the controls, false to disable them.</param>
		public void SetTagInventoryView(bool running)
		{
			// The two read buttons exclude each other: whichever shows its stop caption disables
			// the other. When running is true the block below re-enables both, so this exclusion
			// only survives when running is false.
			if( jalraLiaForm.btnReadContinuous.Text == "Stop")
				jalraLiaForm.btnReadConcurrently.Enabled = false;
			else if( jalraLiaForm.btnReadConcurrently.Text == "Stop Concurrent Read")
				jalraLiaForm.btnReadContinuous.Enabled = false;
			
			if( running )
			{
				jalraLiaForm.btnReadConcurrently.Enabled = true;
				jalraLiaForm.btnReadContinuous.Enabled = true;
			}
			
			jalraLiaForm.tpgCertification.Enabled = running;
			jalraLiaForm.tpgNetwork.Enabled = running;
			jalraLiaForm.tpgEPIC.Enabled = running;
			jalraLiaForm.tpgUpdates.Enabled = running;
			jalraLiaForm.tpgUpdatesNew.Enabled = running;
			jalraLiaForm.tpgGPIO.Enabled = running;
			jalraLiaForm.tpgCommissionTags.Enabled = running;
			jalraLiaForm.tpgPoE.Enabled = running;
			jalraLiaForm.tpgSaveToFile.Enabled = running;
			jalraLiaForm.btnShowNotifications.Enabled = running;
			jalraLiaForm.btnClearNotificationList.Enabled = running;
			jalraLiaForm.btnSaveCurrentConfiguration.Enabled = running;
			jalraLiaForm.btnRestoreSavedConfig.Enabled = running;
			jalraLiaForm.btnResetToDefaultConfig.Enabled = running;
			jalraLiaForm.btnCheckTemperature.Enabled = running;
			jalraLiaForm.txtStopAfter.Enabled = running;
			jalraLiaForm.chkDetailedView.Enabled = running;
			jalraLiaForm.chkDispPC.Enabled = running;
			jalraLiaForm.chkDispXpc1.Enabled = running;
			jalraLiaForm.txtReaderDwellTime.Enabled = running;

			// Every RFID setup page follows running except the antenna sequence and RF power
			// pages, matched by Name, which keep whatever state they had.
			foreach(TabPage tmpPage in jalraLiaForm.tabctlRfidSetup.TabPages)
			{
				if( tmpPage.Name.Equals("tpgAntSeq") || tmpPage.Name.Equals("tpgRFIDPower"))
					continue;
				tmpPage.Enabled = running;
			}
			foreach(TabPage tmpPage in jalraLiaForm.tabctlProduction.TabPages) tmpPage.Enabled = running;
			foreach(TabPage tmpPage in jalraLiaForm.tabctlAdvanced.TabPages) tmpPage.Enabled = running;
			
			jalraLiaForm.tabctlEpicMultiSelect.Enabled = running;
		}
		
		/// <summary>
		/// Enables the extra select mode controls when a select mode is chosen.
		/// </summary>
		public void SetExtraSelectModeVisibility()
		{
			// The three post-select fields are enabled only when read-before-select or
			// select-before-read is checked; any other mode disables them.
			bool isSelecting = jalraLiaForm.radReadB4Select.Checked || jalraLiaForm.radSelectB4Read.Checked;
			jalraLiaForm.nudPostSelectsPerCycle.Enabled = isSelecting;
			jalraLiaForm.nudPostSelectCycleCount.Enabled = isSelecting;
			jalraLiaForm.nudPostSelectInterval.Enabled = isSelecting;
		}
		
		/// <summary>
		/// Sets the reader picture and the visible GPIOs according to the reader model.
		/// </summary>
		/// <param name="properties">Contains model from RFID Reader.</param>
		public void SetModelDependentFieldVisibility(JalraLiaProperties properties)
		{
			string model = properties.GetModelName();
			// An empty model name leaves the picture, model labels and GPIO boxes as they were.
			if (model != "")
			{
				SetReaderPictureByModel(model);
				SetGPIOsByModel(model);
			}
		}
		
		/// <summary>
		/// All eight boxes are shown first so that moving from an SX11480 to another model brings
		/// back the ports it hid; the SX11480 keeps only inputs and outputs 1 and 2.
		/// </summary>
		private void SetGPIOsByModel(string theModel)
		{
			CheckBox[] allGPIOCheckBoxes = new CheckBox[] { jalraLiaForm.chkGPI1, jalraLiaForm.chkGPI2, jalraLiaForm.chkGPI3, jalraLiaForm.chkGPI4,
				jalraLiaForm.chkGPO1, jalraLiaForm.chkGPO2, jalraLiaForm.chkGPO3, jalraLiaForm.chkGPO4 };
			foreach (CheckBox chk in allGPIOCheckBoxes) chk.Visible = true;
			
			if (theModel == "SX11480")
			{
				jalraLiaForm.chkGPI3.Visible = false;
				jalraLiaForm.chkGPI4.Visible = false;
				jalraLiaForm.chkGPO3.Visible = false;
				jalraLiaForm.chkGPO4.Visible = false;
			}
		}
		
		public void EnableEpicTab()
		{
		}
		
		public void SetReaderPictureByModel(string model)
		{
			// The model name is written to the status strip and copied into the model label.
			if (model == "")return;
			jalraLiaForm.tsReaderModelNumber.Text = model;
			jalraLiaForm.lblModel.Text = jalraLiaForm.tsReaderModelNumber.Text;
			// Hiding all five first means at most one picture is visible afterwards.
			foreach (PictureBox pic in new PictureBox[] { jalraLiaForm.picJalraLia, jalraLiaForm.picJalraLiaPlus, jalraLiaForm.picJalraLiaEnterprise, jalraLiaForm.picSensX, jalraLiaForm.picJalraLiaOnePro })
				pic.Visible = false;
			// S33111 and SP13350 share the same picture; SO21000 and any unlisted model leave
			// every picture hidden.
			switch (model)
			{
				case "S33111": 			jalraLiaForm.picJalraLiaPlus.Visible = true; 			break;
				case "S32000":			jalraLiaForm.picJalraLia.Visible = true; 				break;
                case "SO21000":			break;
                case "SO21330":			jalraLiaForm.picJalraLiaOnePro.Visible = true; 		break;
				case "SP13350":		jalraLiaForm.picJalraLiaPlus.Visible = true; 			break;
				case "SE24370":			jalraLiaForm.picJalraLiaEnterprise.Visible = true;	break;
				case "SX11480":			jalraLiaForm.picSensX.Visible = true; 					break;
			}
		}
		
		/// <summary>
		/// Shows, hides, enables and relabels controls by module type, and for some types by
		/// firmware build. Each tab change is guarded by Contains, so calling this again for the
		/// same module neither duplicates a tab nor removes one twice. MERCURY5 gets the module
		/// firmware update page and loses AutoSens; every other type gets the opposite.
		/// </summary>
		public void SetModuleDependentFieldVisibility(RFID.Reader.MODULE_TYPE modType, string sBuildNumber)
		{
			if (modType == RFID.Reader.MODULE_TYPE.MODULE_MERCURY5)
			{
				if (!jalraLiaForm.tabUpdateOptions.TabPages.Contains(jalraLiaForm.tpgUpdateModFW))
					jalraLiaForm.tabUpdateOptions.TabPages.Add(jalraLiaForm.tpgUpdateModFW);
				if (jalraLiaForm.tabctlAdvanced.TabPages.Contains(jalraLiaForm.tpgAutoSens))
					jalraLiaForm.tabctlAdvanced.TabPages.Remove(jalraLiaForm.tpgAutoSens);
			}
			else
			{
				if (jalraLiaForm.tabUpdateOptions.TabPages.Contains(jalraLiaForm.tpgUpdateModFW))
					jalraLiaForm.tabUpdateOptions.TabPages.Remove(jalraLiaForm.tpgUpdateModFW);
				if (!jalraLiaForm.tabctlAdvanced.TabPages.Contains(jalraLiaForm.tpgAutoSens))
					jalraLiaForm.tabctlAdvanced.TabPages.Add(jalraLiaForm.tpgAutoSens);
			}
			
			if (modType == RFID.Reader.MODULE_TYPE.MODULE_MERCURY6_0)
			{
				if (!jalraLiaForm.tabctlConfigurationPages.TabPages.Contains(jalraLiaForm.tpgGPS))
				{
					// GPS goes directly after the GPIO page; if GPIO is absent, IndexOf gives -1
					// and GPS lands at index 0.
					int i = jalraLiaForm.tabctlConfigurationPages.TabPages.IndexOf(jalraLiaForm.tpgGPIO) + 1;
					jalraLiaForm.tabctlConfigurationPages.TabPages.Insert(i,jalraLiaForm.tpgGPS);
				}
				
				if (!jalraLiaForm.tabctlConfigurationPages.TabPages.Contains(jalraLiaForm.tpgIMU))
				{
					//The IMU tab is only shown for build C.21.02.01.01 or later.
					if (!(String.Compare(sBuildNumber, "C.21.02.01.01") < 0))
					{
						// GPS is present by now, so IMU lands right after it; a build such as
						// C.21.03.01.00, or C.21.02.01.01 itself, qualifies, while C.21.01.00.00
						// does not.
						int i = jalraLiaForm.tabctlConfigurationPages.TabPages.IndexOf(jalraLiaForm.tpgGPS);
						jalraLiaForm.tabctlConfigurationPages.TabPages.Insert(i + 1, jalraLiaForm.tpgIMU);
					}
				}
				else if (jalraLiaForm.tabctlConfigurationPages.TabPages.Contains(jalraLiaForm.tpgIMU) && (String.Compare(sBuildNumber, "C.21.02.01.01") < 0))
				{
					jalraLiaForm.tabctlConfigurationPages.TabPages.Remove(jalraLiaForm.tpgIMU);
				}
				
				// Switching to standard mode before hiding the select-before-read radio keeps a
				// hidden mode from staying selected.
				if (jalraLiaForm.radSelectB4Read.Checked) 	jalraLiaForm.radStdMode.Checked = true;
				jalraLiaForm.radSelectB4Read.Visible = false;
				jalraLiaForm.gbxAutoResumeCtls.Visible = false;
			}
			else
			{
				// Other module types lose both GPS and IMU and get the EPIC page back after
				// Network; the MERCURY6_0 branch leaves EPIC as it is.
				if (jalraLiaForm.tabctlConfigurationPages.TabPages.Contains(jalraLiaForm.tpgGPS)) jalraLiaForm.tabctlConfigurationPages.TabPages.Remove(jalraLiaForm.tpgGPS);
				if (jalraLiaForm.tabctlConfigurationPages.TabPages.Contains(jalraLiaForm.tpgIMU)) jalraLiaForm.tabctlConfigurationPages.TabPages.Remove(jalraLiaForm.tpgIMU);
				jalraLiaForm.radSelectB4Read.Visible = true;
				jalraLiaForm.gbxAutoResumeCtls.Visible = true;
				if (!jalraLiaForm.tabctlConfigurationPages.TabPages.Contains(jalraLiaForm.tpgEPIC))
					jalraLiaForm.tabctlConfigurationPages.TabPages.Insert(jalraLiaForm.tabctlConfigurationPages.TabPages.IndexOf(jalraLiaForm.tpgNetwork) + 1,
					                                                       jalraLiaForm.tpgEPIC);
			}
			
			//visibility flags for the DX and XPC-only controls
			jalraLiaForm.gbxRandomDataPulseTime.Enabled = (modType != RFID.Reader.MODULE_TYPE.MODULE_MERCURY5);
			// MERCURY5 disables these controls, including the pulse time group above, and the
			// region op mode button; every other type enables them.
			jalraLiaForm.gbxTransmitRandom.Enabled = (modType != RFID.Reader.MODULE_TYPE.MODULE_MERCURY5);
			jalraLiaForm.gbxAntTestConfig.Enabled = (modType != RFID.Reader.MODULE_TYPE.MODULE_MERCURY5);
			jalraLiaForm.gbxCWMode.Enabled = (modType != RFID.Reader.MODULE_TYPE.MODULE_MERCURY5);
			jalraLiaForm.btnSetToRegionOpMode.Enabled = (modType != RFID.Reader.MODULE_TYPE.MODULE_MERCURY5);
			
			//visibility flags for the X-series-only controls
			jalraLiaForm.gbxFreqHoppingTable.Enabled = (modType == RFID.Reader.MODULE_TYPE.MODULE_MERCURY5);
			// Frequency hopping is the inverse, enabled only on MERCURY5, while the locator group
			// is hidden only on MERCURY6_0.
			jalraLiaForm.gbxLocatorSignal.Visible = (modType != RFID.Reader.MODULE_TYPE.MODULE_MERCURY6_0);
			
			//visibility flags for the X-series-specific commands
			jalraLiaForm.gbxModuleCommands.Visible = (modType != RFID.Reader.MODULE_TYPE.MODULE_MERCURY5);
			
			//visibility flags for X-series-specific firmware statistics
			jalraLiaForm.gbxGetFirmwareStateInfo.Visible= false;
			
			jalraLiaForm.gbxAFECSettings.Visible = (modType != RFID.Reader.MODULE_TYPE.MODULE_MERCURY5);
			
			//visibility flags for the X410-specific GPS info
			jalraLiaForm.pnlOverviewGPSInfo.Visible = modType == RFID.Reader.MODULE_TYPE.MODULE_MERCURY6_0;	
			
			//visibility flags for Wi-Fi setup
			if (modType == RFID.Reader.MODULE_TYPE.MODULE_MERCURY6_0)
			{
				// The Wi-Fi group takes the SNTP group's position on the page. The SNTP group is
				// shown only for MERCURY6 builds that end in 51 and compare above B.21.03.31.00,
				// for example B.21.04.01.51.
				jalraLiaForm.gbxConfigureWiFi.Location = jalraLiaForm.gbxSntpSetup.Location;
				jalraLiaForm.gbxConfigureWiFi.Visible = true;
			}
			else
				jalraLiaForm.gbxConfigureWiFi.Visible = false;
			
			//visibility flags for SNTP setup
			if (modType == RFID.Reader.MODULE_TYPE.MODULE_MERCURY6 && sBuildNumber.EndsWith("51") && (String.Compare(sBuildNumber, "B.21.03.31.00") > 0))
				jalraLiaForm.gbxSntpSetup.Visible = true;
			else jalraLiaForm.gbxSntpSetup.Visible = false;
				
			//Hide the gap time on the live reader config page for the X410.
			jalraLiaForm.txtGapTime.Visible = jalraLiaForm.lblGapTime.Visible = (modType == RFID.Reader.MODULE_TYPE.MODULE_MERCURY5);
			
			// The list is rebuilt from modeList names and MERCURY5 drops the third entry, so
			// modeList needs at least three modes for MERCURY5 and at least one otherwise for
			// RemoveAt and SelectedIndex = 0 to succeed.
			jalraLiaForm.cbxLinkParameters.Items.Clear();
			jalraLiaForm.cbxLinkParameters.Items.AddRange(jalraLiaForm.modeList.Select(x => x.modeName).ToArray());
			if (modType == RFID.Reader.MODULE_TYPE.MODULE_MERCURY5)
				jalraLiaForm.cbxLinkParameters.Items.RemoveAt(2);
			jalraLiaForm.cbxLinkParameters.SelectedIndex = 0;
			
			//insert different text in port controls and labels depending on whether the module is an
			//X4xx unit and an X2 unit.
			string[] portNames;
			//reader has ports named 0 through 3 as its default configuration
			switch (modType)
			{
				// On these two types port 0 is the internal antenna and ports 1 to 3 are external,
				// so the labels read Internal, Antenna 1, Antenna 2, Antenna 3; the 24V control is
				// shown and GPS info hidden.
				case RFID.Reader.MODULE_TYPE.MODULE_MERCURY5:
				case RFID.Reader.MODULE_TYPE.MODULE_MERCURY6:
					portNames = new string[]{"Int", "Ant 1", "Ant 2", "Ant 3"};
					jalraLiaForm.lblStatusAnt0Title.Text = "Internal";
					jalraLiaForm.lblStatusAnt1Title.Text = "Antenna 1";
					jalraLiaForm.lblStatusAnt2Title.Text = "Antenna 2";
					jalraLiaForm.lblStatusAnt3Title.Text = "Antenna 3";
					jalraLiaForm.lblPowerPort0.Text = "Internal";
					jalraLiaForm.lblPowerPort1.Text = "Antenna 1";
					jalraLiaForm.lblPowerPort2.Text = "Antenna 2";
					jalraLiaForm.lblPowerPort3.Text = "Antenna 3";
					jalraLiaForm.gbx24VControl.Visible = true;
					jalraLiaForm.gbxGPSInfo.Visible = false;
				break;
				// Every other type has four external ports numbered from 1, so port 0 reads
				// Antenna 1; the 24V control is hidden and GPS info shown.
				default:
					portNames = new string[]{"Ant 1", "Ant 2", "Ant 3", "Ant 4"};
					jalraLiaForm.lblStatusAnt0Title.Text = "Antenna 1";
					jalraLiaForm.lblStatusAnt1Title.Text = "Antenna 2";
					jalraLiaForm.lblStatusAnt2Title.Text = "Antenna 3";
					jalraLiaForm.lblStatusAnt3Title.Text = "Antenna 4";
					jalraLiaForm.lblPowerPort0.Text = "Antenna 1";
					jalraLiaForm.lblPowerPort1.Text = "Antenna 2";
					jalraLiaForm.lblPowerPort2.Text = "Antenna 3";
					jalraLiaForm.lblPowerPort3.Text = "Antenna 4";
					jalraLiaForm.gbx24VControl.Visible = false;
					jalraLiaForm.gbxGPSInfo.Visible = true;

					break;
			}
			
			//update the antenna port drop-down controls with the desired port names
			//based on which module type we are connected to
			for (int i = 0; i < jalraLiaForm.cbxSeq.Length; i++)
			{
				// The index is saved before the items are renamed by position, and Text is
				// restored from it, so the same port stays selected under its new name. For
				// example, index 2 reads Ant 2 on MERCURY5 and Ant 3 otherwise. Each combo may
				// hold at most four items, the length of portNames.
				int selectedIndex = jalraLiaForm.cbxSeq[i].SelectedIndex;
				for (int j = 0; j < jalraLiaForm.cbxSeq[i].Items.Count; j++)
					jalraLiaForm.cbxSeq[i].Items[j] = portNames[j];
				
				if (selectedIndex >= 0)
					jalraLiaForm.cbxSeq[i].Text = portNames[selectedIndex];
			}
			
			// The port-loss combo is renamed the same way and keeps its selected port.
			int selectedAntForPortLoss = jalraLiaForm.cbxPortLossAntennaNumber.SelectedIndex;
			for (int i = 0; i < jalraLiaForm.cbxPortLossAntennaNumber.Items.Count; i++)
				jalraLiaForm.cbxPortLossAntennaNumber.Items[i] = portNames[i];
			
			if (selectedAntForPortLoss >= 0)
				jalraLiaForm.cbxPortLossAntennaNumber.Text = portNames[selectedAntForPortLoss];
		}
		
		
		/// <summary>
		/// Updates the colours of the antenna status Labels.
		/// </summary>
		/// <param name="connectedAntennasArg">Connection state of each antenna.</param>
		/// <param name="antennaSequenceArg">Antennas selected in the antenna sequence.</param>
		/// <returns>true if a selected antenna is not connected.</returns>
		public bool UpdateConnectedAntennas (bool[] connectedAntennasArg, byte[] antennaSequenceArg)
		{
			// Set only in the disconnected-but-sequenced case, so the result is true exactly when
			// the sequence names an antenna reported as not connected.
			bool badAntennaSelection = false;

			// Loop through reported antenna states
			for (int i = 0; i < connectedAntennasArg.Length; i++)
			{
				// Antenna is connected
				if (connectedAntennasArg[i])
				{
					// Check if antenna is selected
					for (int j = 0; j < antennaSequenceArg.Length; j++)
					{
						// The inner loop looks for antenna index i in the sequence; reaching the
						// last entry without a match means the antenna is not sequenced.
						if (antennaSequenceArg[j] == i)
						{
							// Invoke runs the delegate on the form's thread and waits for it, so
							// the captured loop index i still holds this antenna's value when the
							// delegate runs.
							jalraLiaForm.Invoke(
								new MethodInvoker(() =>
								                  {
								                  	// Set antenna status to green
								                  	string labelName = "lblStatusAnt" + i;
								                  	// Find searches child controls recursively, and
								                  	// indexing [0] requires a label named lblStatusAnt
								                  	// plus the index to exist for every reported
								                  	// antenna.
								                  	jalraLiaForm.Controls.Find(labelName, true)[0].BackColor = System.Drawing.Color.FromName("Green");
								                  	jalraLiaForm.Controls.Find(labelName, true)[0].ForeColor = System.Drawing.Color.Transparent;
								                  }));
							break;
						}
						else if (j == antennaSequenceArg.Length - 1)
						{
							// Connected but not sequenced shows white with green text, while
							// connected and sequenced shows green.
							jalraLiaForm.Invoke(
								new MethodInvoker(() =>
								                  {
								                  	// Set antenna status to white
								                  	string labelName = "lblStatusAnt" + i;
								                  	jalraLiaForm.Controls.Find(labelName, true)[0].BackColor = System.Drawing.Color.FromName("White");
								                  	jalraLiaForm.Controls.Find(labelName, true)[0].ForeColor = System.Drawing.Color.FromName("Green");
								                  }));
							break;
						}
					}
				}

				// Antenna is not connected
				else
				{
					// An empty sequence skips this loop, so the label keeps its previous colours
					// in either case.
					for (int j = 0; j < antennaSequenceArg.Length; j++)
					{
						if (antennaSequenceArg[j] == i)
						{
							jalraLiaForm.Invoke(
								new MethodInvoker( () =>
								                  {
								                  	// Set antenna status to red
								                  	string labelName = "lblStatusAnt" + i;
								                  	jalraLiaForm.Controls.Find(labelName, true)[0].BackColor = System.Drawing.Color.FromName("Red");
								                  	jalraLiaForm.Controls.Find(labelName, true)[0].ForeColor = System.Drawing.Color.Transparent;
								                  	// Assigned inside the delegate; the value is seen on
								                  	// return because Invoke waits for the delegate to
								                  	// finish.
								                  	badAntennaSelection = true;
								                  }));
							break;
						}
						else if (j == antennaSequenceArg.Length - 1)
						{
							jalraLiaForm.Invoke(
								new MethodInvoker( () =>
								                  {
								                  	// Set antenna status to silver
								                  	string labelName = "lblStatusAnt" + i;
								                  	jalraLiaForm.Controls.Find(labelName, true)[0].BackColor = System.Drawing.Color.FromName("Silver");
								                  	jalraLiaForm.Controls.Find(labelName, true)[0].ForeColor = System.Drawing.Color.Transparent;
								                  }));
							break;
						}
					}
				}
			}

			// Example: connected {true, false, true, false} with sequence {0, 1} colours label 0
			// green, label 1 red, label 2 white and label 3 silver, and returns true.
			return badAntennaSelection;
		}
	}
}
