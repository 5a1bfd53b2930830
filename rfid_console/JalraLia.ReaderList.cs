using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Collections.Generic;
using Newtonsoft.Json;

using RFID;
using RFID.Reader;
using RFID.Notifications;
using AsyncRFIDReader;

using Microsoft.Win32;
using System.Data.Odbc;

namespace rfid_console
{
	public partial class JalraLia : Form
	{
		#region Event Handlers

		/// <summary>
		/// CheckForTimedOutReadersTimer_Tick
		///		Continuously check for and remove reader entries that have not
		///     sent heartbeat messages recently.
		///     This control is Enabled and Disabled through chkClearNonCommunicatingReaders.
		/// </summary>
		/// <param name="obj"></param>
		private void CheckForTimedOutReadersTimer_Tick(object obj)
		{
			// The timer callback runs off the UI thread, so the list is read and changed inside
			// Invoke. Invoke blocks until the pass is done.
			this.Invoke(new MethodInvoker(() =>
			{
				JalraLiaProperties rdrProps = null;
				ListViewItem rdrItem = null;
				int n;
				// The loop walks backwards so that removing row i does not shift rows not yet
				// visited.
				for (int i = lstSensors.Items.Count - 1; i >= 0; i--)
				{
					rdrItem = lstSensors.Items[i];
					rdrProps = (JalraLiaProperties)rdrItem.Tag;
					try
					{
						n = Convert.ToInt32(rdrItem.SubItems[3].Text);
					}
					catch
					{
						n = 0;
					}
					// A count of -1 marks a reader not yet sampled, so the first tick only records
					// it. A reader is removed only when two successive ticks see the same count.
					// For example, tick 1 records 5, tick 2 sees 7 and stores it, and tick 3 still
					// sees 7 and removes the row.
					if (rdrProps.previousHeartbeatCount == -1)
						rdrProps.previousHeartbeatCount = n;
					else if (rdrProps.previousHeartbeatCount == n)
					{
						string mac = rdrProps.FindItem("MACAddress");
						for (int j = 0; j < readerCollection.Length; ++j)
							if (readerCollection[j].MACAddress == mac)
							{
								readerCollection[j].Close();
								break;
							}
						lstSensors.Items.Remove(rdrItem);
					}
					else
						rdrProps.previousHeartbeatCount = n;
				}
			}));
		}

		#endregion

		#region Support Functions

		/// <summary>
		/// GetAntennaStringFromNumber
		///		Given the module type, convert the antenna number to
		///		the desired descriptive antenna terminology.
		/// </summary>
		/// <param name="modType">
		///		Module type enumeration value.</param>
		/// <param name="antennaNumber">
		///		The antenna number as indicated in the antenna selection combobox.</param>
		/// <returns>
		///		Descriptive antenna description as might be used, for instance,
		///		for display in a tag ist display.</returns>
		public static string GetAntennaStringFromNumber(MODULE_TYPE modType,
			int antennaNumber)
		{
			// Non-Enterprise modules use 0 for the internal antenna. Enterprise modules number 0
			// to 3 as Ant 1 to Ant 4. For example, antenna 1 gives "Ant 1" on ELECTRON but "Ant 2"
			// on ENTERPRISE.
			string[] ModAntString =
			{
				"Int", // keep for antTag, antCounts and antTagCounts consistent
				"Ant 1",
				"Ant 2",
				"Ant 3"
			};
			string[] ModAntString3_4 =
			{
				"Ant 1",
				"Ant 2",
				"Ant 3",
				"Ant 4"
			};
			string[] AntString =
				(modType == MODULE_TYPE.ENTERPRISE) ? ModAntString3_4 : ModAntString;
			if (antennaNumber >= 0 && antennaNumber < 4)
				return AntString[antennaNumber];
			// 32 and 33 lie outside the 0 to 3 antenna range and name GPS and IMU. Every other
			// value gives "OOPS".
			return (antennaNumber == 32) ? "GPS" :
				   (antennaNumber == 33) ? "IMU" : "OOPS";
		}

		/// <summary>
		/// CbxAntennaValueToByte
		///     Calculate the antenna number from the selected antenna
		///     descriptor index; a negative index gives antenna 0.
		/// </summary>
		/// <param name="selectedIndex">
		///     The selected combobox index indicating the antenna to
		///     use for testing.</param>
		/// <returns>
		///     The antenna number to use in transmitting commands to the reader.</returns>
		public static byte CbxAntennaValueToByte(int selectedIndex)
		{
			// A negative index, such as -1 with no selection, gives antenna 0. Indexes above 255
			// wrap when cast to byte.
			return (byte)((selectedIndex >= 0) ? selectedIndex : 0);
		}

		/// <summary>
		/// SelectedReaderHasHeartbeat
		///     Determine whether or not the selected reader has sent a recent
		///     heartbeat message. If not, then it may not be able to respond
		///     to any commands.
		/// </summary>
		/// <returns>
		///     True - the selected reader has sent a heartbeat recently and
		///             should be susceptible to accepting user commands.
		///     False - the selected reader has not sent a heartbeat message
		///             recently and will not be active in accepting user
		///             commands until it sends a heartbeat.</returns>
		private bool SelectedReaderHasHeartbeat()
		{
			// This returns false when no row is selected, because SelectedItems[0] throws and the
			// catch handles it. It also returns false while "Connected" is "?", the value manually
			// added readers start with.
			bool bHasHeartbeat = true;
			try
			{
				JalraLiaProperties rdrProps = (JalraLiaProperties)lstSensors.SelectedItems[0].Tag;
				if (rdrProps.FindItem("Connected") == "?")
					bHasHeartbeat = false;
			}
			catch
			{
				bHasHeartbeat = false;
			}
			return bHasHeartbeat;
		}

		/// <summary>
		/// SetupCommunications
		///		Set up communications for selected reader in lstSensors.
		/// </summary>
		/// <returns>success or otherwise</returns>
		private bool SetupCommunications(bool messageForEngineering = false)
		{
			// This tests the manager chosen by the previous call, since activeReaderIndex is only
			// reassigned further down.
			if (readerCollection[activeReaderIndex].IsBusy())
			{
				if (!messageForEngineering)
					messageResult.AppendText("Previous command still running. Please wait." + Environment.NewLine);
				else
					txtEngineeringMessages.AppendText("Previous command still running. Please wait." + Environment.NewLine);
				return false;
			}

			// force command handling with just a single reader
			if (txtForcedIPAddress.Text != "" && txtForcedPortNumber.Text != "")
			{
				// A forced address overrides the list selection and always uses slot 0. The port
				// text must parse as a UInt16, or Convert throws.
				gIPAddress = txtForcedIPAddress.Text;
				sensorPort = Convert.ToUInt16(txtForcedPortNumber.Text);
				activeReaderIndex = 0;
				tsIPValue.Text = gIPAddress;
				readerCollection[activeReaderIndex].SetIPv4CommLink(gIPAddress, sensorPort);
			}
			else
			{
				System.Windows.Forms.ListView.SelectedListViewItemCollection sitems;
				sitems = this.lstSensors.SelectedItems;
				if (sitems.Count != 0)
				{
					System.Console.WriteLine("SetupCommunications SelectedItems[0].Index = "
						+ sitems[0].Index.ToString());

					JalraLiaProperties rdrProps = (JalraLiaProperties)sitems[0].Tag;
					string mac = "";
					string firmware = "";

					if (rdrProps.FindItem("OpMode") == "")
					{
						this.messageResult.AppendText("Communication with this reader model is not supported in this application." + System.Environment.NewLine);
						return false;
					}

					mac = rdrProps.FindItem("MACAddress");
					firmware = rdrProps.FindItem("ReaderVersion");
					int previousReaderIndex = activeReaderIndex;
					activeReaderIndex = -1;
					// There are two passes. First the slot already holding this MAC is reused, so
					// a reader keeps its manager. Otherwise the first slot with an empty MAC is
					// taken. Both start at 1, so slot 0 is only used for a forced address.
					for (int i = 1; i < readerCollection.Length; ++i)
					{
						if (readerCollection[i].MACAddress == mac)
						{
							activeReaderIndex = i;
							break;
						}
					}

					if (activeReaderIndex == -1)
					{
						for (int i = 1; i < readerCollection.Length; ++i)
						{
							if (readerCollection[i].MACAddress == "")
							{
								activeReaderIndex = i;
								break;
							}
						}
					}
					System.Console.WriteLine("Active Reader Manager Index: "
						+ activeReaderIndex.ToString());

					if (activeReaderIndex == -1)
					{
						// The reader set up before stays the active one.
						activeReaderIndex = previousReaderIndex;
						MessageBox.Show(this, "The maximum number of readers that can be set up has been exceeded."
						  + Environment.NewLine + "    Clear the reader list and try again.");
						return false;
					}

					// The first character of the version picks the module type. Any other letter
					// leaves modType as last set in this slot. An empty version makes Substring
					// throw.
					if (firmware.Substring(0, 1).Equals("A"))
						readerCollection[activeReaderIndex].modType = MODULE_TYPE.ELECTRON;
					else if (firmware.Substring(0, 1).Equals("B"))
						readerCollection[activeReaderIndex].modType = MODULE_TYPE.FUSION;
					else if (firmware.Substring(0, 1).Equals("C"))
						readerCollection[activeReaderIndex].modType = MODULE_TYPE.ENTERPRISE;

					// The MAC claims the slot for the searches above and for the timeout check.
					// The sequence number and temperature are reset so nothing carries over from a
					// reader that used the slot before. -100 lies outside the 20 to 90 range that
					// DoModuleTemperatureDisplay shows.
					readerCollection[activeReaderIndex].MACAddress = mac;
					readerCollection[activeReaderIndex].oldFirmware = FirmwareIsOld(firmware);
					readerCollection[activeReaderIndex].buildNumber = firmware;
					readerCollection[activeReaderIndex].readerType = rdrProps.GetModelName();
					readerCollection[activeReaderIndex].LastReceivedSequenceNumber = -1;
					readerCollection[activeReaderIndex].CurrentTemperature = -100;

					lblInitialMessage.Visible = false;
					tabctlConfigurationPages.Visible = true;

					this.gIPAddress = rdrProps.FindItem("IPAddress");
					this.sensorPort = Convert.ToUInt16(rdrProps.FindItem("CommandPort"));
					tsIPValue.Text = this.gIPAddress;
					tsBuildNumber.Text = rdrProps.FindItem("ReaderVersion");
					lblFirmwareVersion.Text = tsBuildNumber.Text;
					tsReaderModelNumber.Text = rdrProps.GetModelName();
					lblModel.Text = tsReaderModelNumber.Text;

					readerCollection[activeReaderIndex].SetIPv4CommLink(this.gIPAddress, this.sensorPort);
				}
				else
				{
					MessageBox.Show(this, "Please select one of the listed sensors.",
						"Select Sensor");
					return false;
				}
			}
			return true;
		}

		public void DoModuleTemperatureDisplay(double moduleTemperature)
		{
			// Readings outside the open range 20 to 90 are ignored, so the labels keep the last
			// shown value. Below 60 shows green, below 75 yellow, otherwise red. For example,
			// 74.99 is yellow and 75.0 is red.
			if (moduleTemperature > 20 && moduleTemperature < 90)
			{
				lblModuleTemp.Text = moduleTemperature.ToString("0.00");
				if (moduleTemperature < 60.0)
				{
					lblModTempReadPage.BackColor = Color.Green;
					lblModTempReadPage.ForeColor = Color.White;
				}
				else if (moduleTemperature < 75.0)
				{
					lblModTempReadPage.BackColor = Color.Yellow;
					lblModTempReadPage.ForeColor = Color.Black;
				}
				else
				{
					lblModTempReadPage.BackColor = Color.Red;
					lblModTempReadPage.ForeColor = Color.White;
				}
				lblModuleTemp.BackColor = lblModTempReadPage.BackColor;
				lblModuleTemp.ForeColor = lblModTempReadPage.ForeColor;
				lblModTempReadPage.Text = moduleTemperature.ToString("0.00");
			}
		}

		#endregion

		private void tmrProgressBar_Tick(object sender, EventArgs e)
		{
			// The bootloader updater is checked first, and only one bar moves per tick. Min keeps
			// Value within Maximum, since a larger Value throws ArgumentOutOfRangeException.
			if (blUpdater.state == AsyncRFIDReader.CodeUpdater.UpdaterStates.ERASED)
				progbarBLProgramming.Value = Math.Min(blUpdater.currentProgramLine, progbarBLProgramming.Maximum);
			else if (appUpdater.state == AsyncRFIDReader.CodeUpdater.UpdaterStates.ERASED)
				progbarProgramming.Value = Math.Min(appUpdater.currentProgramLine, progbarProgramming.Maximum);
		}

		private void numOfAntInSeq_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Shows the first N sequence boxes and hides the rest up to 8. cbxSeq must hold 8
			// boxes, and the text must parse as an int from 0 to 8.
			for (int i = 0; i < (int.Parse(numOfAntInSeq.Text)); i++)
			{
				cbxSeq[i].Visible = true;
			}

			for (int j = (int.Parse(numOfAntInSeq.Text)); j < 8; j++)
			{
				cbxSeq[j].Visible = false;
			}
			UpdateAntennaDisplay();
		}

		public string GetModelName(int readerConfig)
		{
			// readerConfig is a 0-based index into this list. Values outside 0 to 6 throw
			// IndexOutOfRangeException.
			string[] ModelList = { "S33111", "S32000", "SO21000", "SO21330", "SP13350", "SE24370", "SX11480" };
			return ModelList[readerConfig];
		}

		#region Module Firmware Update Methods

		/// <summary>
		/// ModuleFirmwareProgress
		///		Show the progress bar that marks the process of the module firmware
		///		transmission to the main controller, and then to the module.
		/// </summary>
		/// <param name="currentValue">
		///		A percentage value 0-100 indicating what part of the firmware has
		///		completed transmission to the main controller.</param>
		public void ModuleFirmwareProgress(int currentValue)
		{
			this.Invoke(new MethodInvoker(() =>
			{
				// The range is reset on every call. A value outside 0 to 100 throws.
				progbarModuleFwProgramming.Minimum = 0;
				progbarModuleFwProgramming.Maximum = 100;
				progbarModuleFwProgramming.Value = currentValue;
			}));
		}

		/// <summary>
		/// DisplayModuleFirmwareMessage
		///		Display non-progress status message updates during module firmware
		///		update. Per reader. Allow the update code to call this
		///		method through ReaderManager.
		/// </summary>
		/// <param name="message">
		///		The text of the message that explains something that will not change
		///		much at all during the update configuration.</param>
		/// <param name="progressMessage">
		///		The text of a message that will change throughout the configuration
		///		process to show the process's progress.</param>
		public void DisplayModuleFirmwareMessage(string message, string progressMessage)
		{
			// Invoke lets update code on any thread reach the controls. An empty string leaves its
			// control unchanged.
			this.Invoke(new MethodInvoker(() =>
			{
				if (message != "")
					messageResult.AppendText(message + Environment.NewLine);
				if (progressMessage != "")
					lblModFwProgressMessage.Text = progressMessage;
			}));
		}

		#endregion

		#region Reader Manager Methods

		/// <summary>
		/// FindReaderManager
		///		Given the IP address of an expected reader, locate the
		///		reader manager with the corresponding IP address.
		/// </summary>
		/// <param name="sIPAddress">
		///		The IP address of a reader whose heart just beat for us.</param>
		/// <returns>The reader manager for that reader, found in readerCollection.
		///     Or null, if there is no match found.</returns>
		private AsyncReader FindReaderManager(string sIPAddress)
		{
			// Returns the first manager whose ipAddress matches exactly, slot 0 included.
			for (int i = 0; i < readerCollection.Length; i++)
			{
				if (readerCollection[i].ipAddress == sIPAddress)
					return readerCollection[i];
			}
			return null;
		}

		#endregion

		#region Tag Display Context Menu Events

		private void lstTagDisplay_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Control)
			{
				switch (e.KeyCode)
				{
					case Keys.A:
						selectAllToolStripMenuItem_Click(null, null);
						break;
					case Keys.C:
						copyCtrlCToolStripMenuItem_Click(null, null);
						break;
				}
			}
		}

		private void selectAllToolStripMenuItem_Click(object sender, EventArgs e)
		{
			foreach (ListViewItem tagItem in lstTagDisplay.Items)
			{
				tagItem.Selected = true;
			}
			lstTagDisplay.Select();
		}

		private void copyCtrlCToolStripMenuItem_Click(object sender, EventArgs e)
		{
			StringBuilder sb = new StringBuilder();
			// Rows are split by "\n" and columns by tabs. The last column has no trailing tab. The
			// header means the text is never empty when it reaches Clipboard.SetText.
			sb.Append("Rdr #\tAnt. #\tEPC\tRSSI\tCount\tUnique");
			foreach (ListViewItem tagItem in lstTagDisplay.Items)
			{
				sb.Append("\n");
				for (int i = 0; i < tagItem.SubItems.Count - 1; i++)
				{
					sb.Append(tagItem.SubItems[i].Text);
					sb.Append("\t");
				}
				sb.Append(tagItem.SubItems[tagItem.SubItems.Count - 1].Text);
			}
			Clipboard.SetText(sb.ToString());
		}

		public ushort GetReaderNumber(ushort readerIndex)
		{
			// readerIndex is mapped through readerSequence before it indexes readerCollection.
			return readerCollection[readerSequence[readerIndex]].ReaderNumber;
		}

		#region Delegate Helpers
		/// <summary>
		/// DoInvokedUpdate
		///     This is a special "varargs" version of the DoInvokedSet function
		///     that uses the MethodInvoker delegate directly and avoids passing
		///     off a function pointer. The benefit of this version is that you
		///     can have as many method arguments as you need, while the set
		///     version, which uses the Action<T,U,V> method, for example, is
		///     limited to a fixed number of arguments.
		/// </summary>
		/// <typeparam name="T">The type of the first argument.</typeparam>
		/// <param name="action">The action to be performed - a generic pattern
		///     good for locked completion upon return from a function.</param>
		/// <param name="arg1">The first update argument.</param>
		public void DoInvokedUpdate<T>(Action<T> action, T arg1)
		{
			// Invoke is synchronous, so the action has finished when this returns.
			if (this.InvokeRequired)
			{
				this.Invoke(new MethodInvoker(() =>
				{
					action(arg1);
				}));
			}
			else
			{
				action(arg1);
			}
		}

		/// <summary>
		/// DoInvokedGet (overload for string return type)
		///     This method is a simplified version of the DoInvokedSet, for
		///     obtaining an invoked return value.
		/// </summary>
		/// <param name="func">The method to invoke, actually a parameterless
		///     version of the method we are calling, with the arguments already
		///     supplied as local variables, using the Code-C technique.</param>
		/// <returns>The desired [pending] return value of the original method.</returns>
		public string DoInvokedGet(Func<string> func)
		{
			string sReturn = "";
			if (this.InvokeRequired)
			{
				// Invoke waits for the delegate, so sReturn is set before it is returned.
				this.Invoke(new MethodInvoker(() =>
				{
					sReturn = func();
				}));
			}
			else
			{
				sReturn = func();
			}
			return sReturn;
		}

		/// <summary>
		/// DoInvokedGet (overload for byte return type)
		///     This method is a simplified version of the DoInvokedSet, for
		///     obtaining an invoked return value.
		/// </summary>
		/// <param name="func">The method to invoke, actually a parameterless
		///     version of the method we are calling, with the arguments already
		///     supplied as local variables, using the Code-C technique.</param>
		/// <returns>The desired [pending] return value of the original method.</returns>
		public byte DoInvokedGet(Func<byte> func)
		{
			byte bReturn = 0;
			if (this.InvokeRequired)
			{
				this.Invoke(new MethodInvoker(() =>
				{
					bReturn = func();
				}));
			}
			else
			{
				bReturn = func();
			}
			return bReturn;
		}
		#endregion

		/// <summary>
		/// Start or stop the periodic check for readers that no longer send
		/// heartbeats, and save the setting.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void chkClearNonCommunicatingReaders_CheckedChanged(object sender, EventArgs e)
		{
			// The first check runs 30 s after enabling and then every 120 s. A due time of
			// Timeout.Infinite stops the timer. Because two equal samples are needed, a silent
			// reader is dropped about 120 to 240 s after its last heartbeat.
			if (chkClearNonCommunicatingReaders.Checked)
				checkTimedOutReadersTimer.Change(30000, 120000);
			else
				checkTimedOutReadersTimer.Change(System.Threading.Timeout.Infinite, 120000);

			rfid_console.Properties.Settings.Default.ClearNonCommReaders = chkClearNonCommunicatingReaders.Checked;
			rfid_console.Properties.Settings.Default.Save();
		}
		/// <summary>
		/// By default, show only the readers sentient in the way that this console
		/// is capable of showing. It is nominal and not harmful, but not productive,
		/// to show the sensors which send heartbeats with unrecognized formats.
		/// This saves the user's choice of whether to show all readers.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void chkShowAllAlienReaders_CheckedChanged(object sender, EventArgs e)
		{
			rfid_console.Properties.Settings.Default.ShowAllReaders = chkShowAllAlienReaders.Checked;
			rfid_console.Properties.Settings.Default.Save();
		}
		/// <summary>
		/// string.Compare orders the version text character by character, and an equal version
		/// counts as old. For example, "A.17.10.09.99" is old. "B.20.09.00.00" is not old, because
		/// 'B' sorts after 'A'. A null version sorts first and counts as old.
		/// </summary>
		private bool FirmwareIsOld(string readerVersion)
		{
			// for the purposes of this console's function, all firmware up to and
			// including A.17.10.10.01 requires a special command instead of the WIFIPAS command
			// to perform the WiFi configuration, and the special command also has to be
			// followed by a reboot of the reader.
			// the special command is executed when the oldFirmware flag is true.
			// the oldFirmware flag is setup when the user clicks a reader from the reader list.
			return (string.Compare(readerVersion, "A.17.10.10.01") <= 0);
		}

		#endregion

		#region Database Control Management

		private void txtHex_KeyPress(object sender, KeyPressEventArgs e)
		{
			char ch = e.KeyChar;
			// Only hex digits and Backspace (char 8) get through. Marking a key Handled drops it.
			e.Handled = !((ch >= 'A' && ch <= 'F') || (ch >= 'a' && ch <= 'f') || (ch >= '0' && ch <= '9') || (ch == (char)8));
		}
		private void tabConsoleSetup_Selected(object sender, TabControlEventArgs e)
		{
			if (tabConsoleSetup.SelectedTab != tbpSaveToDb)
				return;

			List<string> dsnList = new List<string>();
			lstSystemDataSources.Items.Clear();
			lstUserDataSources.Items.Clear();
			lstTables.Items.Clear();
			ClearDbFieldComboBoxes();

			// System DSNs come from HKLM and user DSNs from HKCU. A saved DSN is looked up only
			// among the user DSNs.
			dsnList.AddRange(dbConnection.EnumSystemDSNs(Registry.LocalMachine));
			foreach (string sdsn in dsnList)
			{
				lstSystemDataSources.Items.Add(sdsn);
				Console.WriteLine(sdsn);
			}

			dsnList.Clear();
			dsnList.AddRange(dbConnection.EnumUserDSNs(Registry.CurrentUser));
			foreach (string dsn in dsnList)
			{
				lstUserDataSources.Items.Add(dsn);
				Console.WriteLine(dsn);
			}

			if (dbConnection.dsnName != "")
			{
				int index = lstUserDataSources.FindStringExact(dbConnection.dsnName);
				if (index == -1)
				{
					MessageBox.Show(this, "The saved ODBC Data Set Name (" + dbConnection.dsnName + ") is no longer valid."
						+ Environment.NewLine + "Please set up and save a new database configuration.",
						"Database Setting Error");
					if (rfid_console.Properties.Settings.Default.DbWritingEnabled)
					{
						radDbWritesDisabled.Checked = true;
						rfid_console.Properties.Settings.Default.DbWritingEnabled = false;
						rfid_console.Properties.Settings.Default.Save();
					}
					return;
				}
				// Selecting the DSN raises lstUserDataSources_SelectedIndexChanged. That handler
				// fills lstTables, which the table lookup below needs, and it also blanks dbName
				// and tableName. The saved values are held here and written back after the call.
				string dbName = dbConnection.dbName;
				string tblName = dbConnection.tableName;
				lstUserDataSources.SetSelected(index, true);
				dbConnection.dbName = dbName;
				dbConnection.tableName = tblName;
			}
			else
				return;

			if (dbConnection.tableName != "")
			{
				int index = lstTables.FindStringExact(dbConnection.tableName);
				if (index == -1)
				{
					MessageBox.Show(this, "The saved Data Table Name (" + dbConnection.tableName + ") is no longer valid."
						+ Environment.NewLine + "Please set up and save a new database configuration.",
						"Database Setting Error");
					if (rfid_console.Properties.Settings.Default.DbWritingEnabled)
					{
						radDbWritesDisabled.Checked = true;
						rfid_console.Properties.Settings.Default.DbWritingEnabled = false;
						rfid_console.Properties.Settings.Default.Save();
					}
					return;
				}
				lstTables.SetSelected(index, true);
				lstTables_SelectedIndexChanged(null, null);
			}
			else
				return;

			// Saved fields are applied only when there are exactly four. They are in the order
			// reader, antenna, EPC, timestamp, the same order btnSaveDbSetup_Click joins them.
			if (dbConnection.fieldNames.Length == 4)
			{
				cbxFieldReaderNumber.Text = dbConnection.fieldNames[0];
				cbxFieldAntennaNumber.Text = dbConnection.fieldNames[1];
				cbxFieldEPC.Text = dbConnection.fieldNames[2];
				cbxFieldTimestamp.Text = dbConnection.fieldNames[3];
			}

			// Setting Checked raises radDbWritesEnabled_CheckedChanged, which turns on
			// dbWritesEnabled and saves the setting.
			if (rfid_console.Properties.Settings.Default.DbWritingEnabled)
				radDbWritesEnabled.Checked = true;
		}

		private void lstUserDataSources_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (lstUserDataSources.SelectedItem == null)
				return;
			string dsnName = lstUserDataSources.SelectedItem.ToString();
			try
			{
				lstTables.Items.Clear();
				ClearDbFieldComboBoxes();
				dbConnection.GetSchemaTables(dsnName);
				// Choosing a DSN always forgets the database and table, so a table must be picked
				// again.
				dbConnection.dbName = "";
				dbConnection.tableName = "";
				foreach (string key in dbConnection.dsnDbTableDictionary.Keys)
				{
					lstTables.Items.Add(key);
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
		}

		private void lstTables_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (lstTables.SelectedItem == null)
				return;
			string tableName = lstTables.SelectedItem.ToString();
			try
			{
				dbConnection.GetTableFields(tableName);
				// Fields are fetched before the comboboxes are cleared. If GetTableFields throws,
				// the old entries stay.
				ClearDbFieldComboBoxes();
				foreach (KeyValuePair<string, string> kvp in dbConnection.fieldDictionary)
				{
					Console.WriteLine(kvp.Key + " --> " + kvp.Value);
					cbxFieldReaderNumber.Items.Add(kvp.Key);
					cbxFieldAntennaNumber.Items.Add(kvp.Key);
					cbxFieldEPC.Items.Add(kvp.Key);
					cbxFieldTimestamp.Items.Add(kvp.Key);
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
		}

		private void ClearDbFieldComboBoxes()
		{
			cbxFieldReaderNumber.Items.Clear();
			// The "<Select Field>" entry at index 0 is the marker that btnSaveDbSetup_Click checks
			// for an unset field.
			cbxFieldReaderNumber.Items.Add("<Select Field>");
			cbxFieldAntennaNumber.Items.Clear();
			cbxFieldAntennaNumber.Items.Add("<Select Field>");
			cbxFieldEPC.Items.Clear();
			cbxFieldEPC.Items.Add("<Select Field>");
			cbxFieldTimestamp.Items.Clear();
			cbxFieldTimestamp.Items.Add("<Select Field>");
			cbxFieldReaderNumber.SelectedIndex = 0;
			cbxFieldAntennaNumber.SelectedIndex = 0;
			cbxFieldEPC.SelectedIndex = 0;
			cbxFieldTimestamp.SelectedIndex = 0;
		}

		private void btnTestDbConnection_Click(object sender, EventArgs e)
		{
			try
			{
				int readerNum = 0;
				// The test row uses reader 0, antenna 99 and EPC "00:00:00:00" so it can be
				// counted and deleted by those values. A count of zero means the write did not
				// land.
				int antNum = 99;
				string epcText = "00:00:00:00";
				dbConnection.SetInsertFields(cbxFieldReaderNumber.SelectedItem.ToString(),
					cbxFieldAntennaNumber.SelectedItem.ToString(),
					cbxFieldEPC.SelectedItem.ToString(),
					cbxFieldTimestamp.SelectedItem.ToString());
				dbConnection.OpenConnection();
				dbConnection.WriteDbRecord(readerNum, antNum, epcText, System.DateTime.Now.ToString(DB_TIMESTAMP_FORMAT));
				dbConnection.CloseConnection();
				dbConnection.OpenConnection();
				int rows = dbConnection.CountTestRecords(readerNum, antNum, epcText);
				if (rows == 0)
				{
					dbConnection.CloseConnection();
					MessageBox.Show(this, "The connection to your database failed." + Environment.NewLine);
					return;
				}
				dbConnection.DeleteTestRecords(readerNum, antNum, epcText);
				dbConnection.CloseConnection();
				MessageBox.Show(this, "The connection to your database succeeded." + Environment.NewLine);
			}
			catch (Exception ex)
			{
				dbConnection.CloseConnection();
				MessageBox.Show(this, "The connection to your database failed:" + Environment.NewLine + ex.Message);
				Console.WriteLine(ex.ToString());
			}
		}

		private void radDbWritesEnabled_CheckedChanged(object sender, EventArgs e)
		{
			dbConnection.dbWritesEnabled = radDbWritesEnabled.Checked;
			rfid_console.Properties.Settings.Default.DbWritingEnabled = dbConnection.dbWritesEnabled;
			rfid_console.Properties.Settings.Default.Save();
		}

		private void btnSaveDbSetup_Click(object sender, EventArgs e)
		{
			try
			{
				bool anyNulls = false;
				// Incomplete settings are still saved. anyNulls only adds the warning text.
				if (dbConnection.dsnName == "")
					anyNulls = true;
				if (dbConnection.dbName == "" || dbConnection.tableName == "")
					anyNulls = true;
				if (cbxFieldReaderNumber.SelectedItem.ToString() == "<Select Field>" ||
					cbxFieldAntennaNumber.SelectedItem.ToString() == "<Select Field>" ||
					cbxFieldEPC.SelectedItem.ToString() == "<Select Field>" ||
					cbxFieldTimestamp.SelectedItem.ToString() == "<Select Field>")
					anyNulls = true;

				messageResult.Clear();
				messageResult.AppendText("Saving Database setup ..." + Environment.NewLine);
				if (anyNulls)
				{
					messageResult.AppendText(Environment.NewLine);
					messageResult.AppendText("  One or more database configuration items have not been specified." + Environment.NewLine);
					messageResult.AppendText("  The items that have been specified will be saved." + Environment.NewLine);
					messageResult.AppendText(Environment.NewLine);
					messageResult.AppendText("  You will not be able to save data to the database until this problem is fixed." + Environment.NewLine);
					messageResult.AppendText(Environment.NewLine);
				}
				rfid_console.Properties.Settings.Default.OdbcDsn = dbConnection.dsnName;
				// Names are joined with ';', so a database, table or field name must not contain
				// ';'.
				rfid_console.Properties.Settings.Default.DbTableName = dbConnection.dbName + ";" + dbConnection.tableName;
				rfid_console.Properties.Settings.Default.DbFields = cbxFieldReaderNumber.SelectedItem.ToString() + ";"
				  + cbxFieldAntennaNumber.SelectedItem.ToString() + ";"
				  + cbxFieldEPC.SelectedItem.ToString() + ";"
				  + cbxFieldTimestamp.SelectedItem.ToString();
				rfid_console.Properties.Settings.Default.Save();
				messageResult.AppendText("Database setup saved." + Environment.NewLine);
			}
			catch (Exception ex)
			{
				messageResult.AppendText("Database setup was not saved properly" + Environment.NewLine
				  + "  " + ex.Message + Environment.NewLine);
			}
		}

		#endregion

		#region "Local View" for JalraLia 2
		private void btnChangeAutoconnAddress_Click(object sender, EventArgs e)
		{
		}
		#endregion

		private void mniCloseReaderConnection_Click(object sender, EventArgs e)
		{
			if (SetupCommunications(false))
			{
				JalraLiaProperties rdrProps = (JalraLiaProperties)lstSensors.SelectedItems[0].Tag;
				string name = rdrProps.FindItem("ReaderName");
				messageResult.Text = "Disconnecting from " + name + Environment.NewLine;
				readerCollection[activeReaderIndex].Close();
			}
		}

		private void mniShowHeartbeatProperties_Click(object sender, EventArgs e)
		{
			ShowHeartbeatProperties();
		}

		private void ShowHeartbeatProperties()
		{
			System.Windows.Forms.ListView.SelectedListViewItemCollection sitems;
			sitems = this.lstSensors.SelectedItems;
			if (sitems.Count > 0)
			{
				ListViewItem rdrItem = sitems[0];
				JalraLiaProperties rdrProps = (JalraLiaProperties)rdrItem.Tag;
				foreach (KeyValuePair<string, string> kvp in rdrProps)
				{
					messageResult.AppendText(kvp.Key + ": " + kvp.Value + Environment.NewLine);
				}
				ipv6Address = rdrProps.FindItem("IPv6Address");
				messageResult.AppendText("(IPv6: " + ipv6Address + ")" + Environment.NewLine);
				// This uses the manager from the last SetupCommunications call, not necessarily
				// the selected row.
				readerCollection[activeReaderIndex].SetIPv6Address(ipv6Address);
			}
		}

		#region Heartbeat Context Menu Functions

		private void mniAddReader_Click(object sender, EventArgs e)
		{
			DialogRequestInput dlgInput = new DialogRequestInput();
			dlgInput.lblPrompt.Text = "Enter IP Address of Reader:";
			if (dlgInput.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				System.Console.WriteLine(dlgInput.txtValue.Text);
				string ipAddress = dlgInput.txtValue.Text;
				IPAddress ip;
				if (!IPAddress.TryParse(ipAddress, out ip))
				{
					DisplayUserMessage("  The IP Address is not valid.");
					DisplayUserMessage("  The IP Address must adhere to standard IPv4 dotted notation.");
					return;
				}


				// now make a fake rdrProps item so that heartbeat handlers will consider this
				// an existing reader heartbeat, manually added.
				HeartbeatEventArgs e_hb = new HeartbeatEventArgs();
				e_hb.HeartbeatProperties = new HeartbeatProperties();
				e_hb.EventTime = System.DateTime.Now;

				// The "** ip **" name form is what mniEditReaderIPAddress_Click looks for before
				// it renames an entry. Version "B..." makes SetupCommunications pick FUSION and
				// marks the firmware as not old. "Connected" set to "?" makes
				// SelectedReaderHasHeartbeat return false.
				e_hb.HeartbeatProperties.Add("ReaderName", "** " + ip.ToString() + " **");
				e_hb.HeartbeatProperties.Add("ReaderType", "JalraLia Enterprise, Model SE24370");
				e_hb.HeartbeatProperties.Add("IPAddress", ip.ToString());
				e_hb.HeartbeatProperties.Add("Netmask", "0.0.0.0");
				e_hb.HeartbeatProperties.Add("CommandPort", "5000");
				// fake MAC from IP address, we need to have something for HB events to match
				// MAC address to IP address, and this should be unique for any IP address...
				byte[] ipBytes = ip.GetAddressBytes();
				e_hb.HeartbeatProperties.Add("MACAddress", String.Format(
					"00:00:{0:X02}:{1:X02}:{2:X02}:{3:X02}",
					ipBytes[0], ipBytes[1], ipBytes[2], ipBytes[3]));
				e_hb.HeartbeatProperties.Add("ReaderVersion", "B.20.09.00.00");
				e_hb.HeartbeatProperties.Add("OpMode", "MAN");
				e_hb.HeartbeatProperties.Add("Manual", "Yes");
				e_hb.HeartbeatProperties.Add("Connected", "?");
				e_hb.HeartbeatProperties.Add("HBCount", "0");
				e_hb.HeartbeatProperties.Add("Uptime", "0");

				// The entry goes through the same handler as a received heartbeat, so it is listed
				// and matched like a discovered reader.
				HeartbeatMessageHandler(null, e_hb);
				SaveReaderListManualEntries();
			}
		}

		private void mniEditReaderIPAddress_Click(object sender, EventArgs e)
		{
			System.Windows.Forms.ListView.SelectedListViewItemCollection sitems;
			sitems = this.lstSensors.SelectedItems;
			if (sitems.Count > 0)
			{
				ListViewItem rdrItem = sitems[0];
				JalraLiaProperties rdrProps = (JalraLiaProperties)rdrItem.Tag;
				DialogRequestInput dlgInput = new DialogRequestInput();
				dlgInput.lblPrompt.Text = "Edit IP Address of Reader:";
				dlgInput.txtValue.Text = rdrProps.FindItem("IPAddress");
				if (dlgInput.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					System.Console.WriteLine(dlgInput.txtValue.Text);
					string ipAddress = dlgInput.txtValue.Text;
					IPAddress ip;
					if (!IPAddress.TryParse(ipAddress, out ip))
					{
						DisplayUserMessage("  The IP Address is not valid.");
						DisplayUserMessage("  The IP Address must adhere to standard IPv4 dotted notation.");
						return;
					}

					messageResult.Text = "Disconnecting from " + rdrProps["ReaderName"] + Environment.NewLine;
					readerCollection[activeReaderIndex].Close();

					// Name and address change only while the name still has the "** ip **" form
					// built when the reader was added. Otherwise the address typed in the dialog
					// is not stored.
					if (rdrProps.FindItem("ReaderName") == "** " + rdrProps.FindItem("IPAddress") + " **")
					{
						rdrProps["ReaderName"] = String.Format(
							"** {0} **", ip);
						rdrItem.Text = rdrProps["ReaderName"];
						rdrProps["IPAddress"] = ipAddress;
						rdrItem.SubItems[1].Text = ipAddress;
						SaveReaderListManualEntries();
					}
				}
			}
		}

		private void mniRemoveReader_Click(object sender, EventArgs e)
		{
			System.Windows.Forms.ListView.SelectedListViewItemCollection sitems;
			sitems = this.lstSensors.SelectedItems;
			if (sitems.Count > 0)
			{
				ListViewItem rdrItem = sitems[0];
				JalraLiaProperties rdrProps = (JalraLiaProperties)rdrItem.Tag;
				messageResult.Text = "Disconnecting from " + rdrProps["ReaderName"] + Environment.NewLine;
				// As in the timeout path, the reader manager holding this MAC address is closed,
				// and the saved list is rewritten so the removed reader is not reloaded.
				Array.Find(readerCollection, r => r.MACAddress == rdrProps.FindItem("MACAddress"))?.Close();
				lstSensors.Items.Remove(rdrItem);
				lstSensors.SelectedItems.Clear();
				SaveReaderListManualEntries();
			}
		}

		private void SaveReaderListManualEntries()
		{
			List<JalraLiaProperties> manualEntries = new List<JalraLiaProperties>();
			foreach (ListViewItem rdrItem in lstSensors.Items)
			{
				JalraLiaProperties rdrProps = (JalraLiaProperties)rdrItem.Tag;
				if (rdrProps.FindItem("Manual") == "Yes") 
					manualEntries.Add(rdrProps);
			}

			// Only entries with Manual = "Yes" are stored, as a JSON array that
			// LoadReaderListManualEntries reads back.
			string json = Newtonsoft.Json.JsonConvert.SerializeObject(manualEntries);
			System.Console.WriteLine(json);
			rfid_console.Properties.Settings.Default.SavedReaders = json;
			rfid_console.Properties.Settings.Default.Save();
		}

		private void LoadReaderListManualEntries()
		{
			string json = rfid_console.Properties.Settings.Default.SavedReaders;
			// An empty setting is read as an empty array, so nothing is loaded on first use.
			if (json == "") json = "[]";
			List<JalraLiaProperties> manualEntries =
				Newtonsoft.Json.JsonConvert.DeserializeObject<List<JalraLiaProperties>>(json);
			foreach (JalraLiaProperties rdrPropsItem in manualEntries)
			{
				HeartbeatEventArgs e_hb = new HeartbeatEventArgs();
				e_hb.HeartbeatProperties = rdrPropsItem;
				HeartbeatMessageHandler(null, e_hb);
			}
		}

		/// <summary>
		/// HandleReaderNameReply
		///     This function is for the reader name query response. It is overkill to tell the user
		///     you are going to update the reader, and then print out a new default message,
		///     if the reader doesn't actually update.
		/// </summary>
		/// <param name="status">
		///     Operation success or otherwise</param>
		/// <param name="readerName">
		///     The name of the reader </param>
		private void HandleReaderNameReply(RFIDStatus status, string readerName, string caller)
		{
			// The reply is moved to the UI thread and applied to whichever row is selected when it
			// arrives.
			DoInvokedUpdate<string>((name) =>
			{
				System.Windows.Forms.ListView.SelectedListViewItemCollection sitems;
				sitems = this.lstSensors.SelectedItems;
				if (sitems.Count > 0)
				{
					JalraLiaProperties rdrProps = (JalraLiaProperties)sitems[0].Tag;
					// disallow this kind of customization for discovered readers, only
					// allow modification of manually entered readers.
					if (rdrProps.FindItem("Manual") == "Yes")
					{
						rdrProps["ReaderName"] = name;
						lblSensorReaderName.Text = name;
						// ReaderName holds the plain name while the row shows it wrapped in "**
						// **". After this rename, the edit-address check no longer matches.
						sitems[0].Text = "** " + name + " **";
					}
					// The list is rewritten even for discovered readers, since only entries with
					// Manual = "Yes" are written.
					SaveReaderListManualEntries();
				}
			}, readerName);
		}
		/// <summary>
		/// HandleReaderTypeReply
		///     This function is for the reader type query response. It does not have much
		///     overkill because it updates a different text box than the rest of the functions.
		/// </summary>
		/// <param name="status">
		///     Operation success or otherwise </param>
		/// <param name="readerType">
		/// The type of reader </param>
		private void HandleReaderTypeReply(RFIDStatus status, string readerType, string caller)
		{
			DoInvokedUpdate<string>((rdrType)=>
			{
				System.Windows.Forms.ListView.SelectedListViewItemCollection sitems;
				sitems = this.lstSensors.SelectedItems;
				if (sitems.Count > 0)
				{
					JalraLiaProperties rdrProps = (JalraLiaProperties)sitems[0].Tag;
					// disallow this kind of customization for discovered readers, only
					// allow modification of manually entered readers.
					if (rdrProps.FindItem("Manual") == "Yes")
					{
						rdrProps["ReaderType"] = rdrType;
						currentView.SetReaderPictureByModel(rdrProps.GetModelName());
					}
					SaveReaderListManualEntries();
				}
			},readerType);
		}

		#endregion
        /// <summary>
        /// CC2Str
        ///     Convert a {Camel Case} string to spaces between the
        ///     words.
        /// </summary>
        private static string CC2Str(string caller)
        {
            // Text in single quotes is shown as-is, without the quotes. Otherwise a space goes
            // before each capital, so "SetWiFiConfiguration" becomes "Set Wi Fi Configuration".
            // caller must not be empty.
            if (caller[0] == '\'' && caller[caller.Length-1]=='\'')
                return caller.Substring(1, caller.Length - 2);
            else
                return Regex.Replace(caller, "([A-Z])", " $1").Trim();
        }

        /// <summary>
        /// DisplayUserCommandStatus
        ///     Display a success or failure message after the completion
        ///     of something that causes a reader command to be sent. We
        ///     check the name of the function that calls this using the
        ///     [CallerMemberName] reference, so that we can tell the user
        ///     exactly which function has succeeded or failed.
        /// </summary>
        /// <param name="status">
        ///     The completion status of the function that is handling this.</param>
        public void DisplayUserCommandStatus(RFIDStatus status,
            [CallerMemberName]string caller = null)
        {
            // caller defaults to the calling member's name. An explicit value overrides it, and
            // the quoted form passes literal text.
            if (caller == "Sleep")
            {
                // do not display a message for sleep command, because that's not really
                // what the user was asking for and it is just an implementation of re-
                // setting the reader transmission after some interruption.
            }
            else if (caller == "SetWiFiConfiguration")
            {
                DisplayUserMessage(CC2Str(caller) + " "
                    + (status == RFIDStatus.OK ? "succeeded" : "failed"));
                // Only READER_RESPONSE_ERROR adds the SSID and password hint.
                if (status == RFIDStatus.READER_RESPONSE_ERROR)
                    DisplayUserMessage("  Make sure your SSID and Password are correct, then retry.");
            }
            else
                DisplayUserMessage(CC2Str(caller) + " "
                    + (status == RFIDStatus.OK ? "succeeded" : "failed"));
            // The wait cursor is cleared after every status, Sleep included.
            if (Application.UseWaitCursor) Application.UseWaitCursor = false;
        }

		#region Heartbeat Handling

		/// <summary>
		/// HeartbeatMessageHandler
		///		List the reader a heartbeat comes from (or a manual entry): a new MAC address
		///		adds a row to lstSensors, a known one updates its row.
		/// </summary>
		private void HeartbeatMessageHandler(object sender, HeartbeatEventArgs e)
		{
			// Heartbeats arrive on the listener's thread; those before the form has a window are dropped.
			if (!IsHandleCreated) return;
			if (InvokeRequired)
			{
				BeginInvoke(new MethodInvoker(() => HeartbeatMessageHandler(sender, e)));
				return;
			}
			string mac = e.HeartbeatProperties.FindItem("MACAddress");
			ListViewItem rdrItem = null;
			foreach (ListViewItem item in lstSensors.Items)
				if (((JalraLiaProperties)item.Tag).FindItem("MACAddress") == mac)
					rdrItem = item;
			if (rdrItem == null)
			{
				rdrItem = lstSensors.Items.Add("");
				rdrItem.SubItems.AddRange(new string[] { "", "", "" });
				rdrItem.Tag = new JalraLiaProperties();
			}
			// The row keeps its JalraLiaProperties (antenna sequence, timeout sample); the keys are updated.
			JalraLiaProperties rdrProps = (JalraLiaProperties)rdrItem.Tag;
			foreach (KeyValuePair<string, string> kvp in e.HeartbeatProperties)
				rdrProps[kvp.Key] = kvp.Value;
			rdrItem.Text = rdrProps.FindItem("ReaderName");
			rdrItem.SubItems[1].Text = rdrProps.FindItem("IPAddress");
			rdrItem.SubItems[2].Text = rdrProps.GetModelName();
			rdrItem.SubItems[3].Text = rdrProps.FindItem("HBCount");

			// The reader being updated is busy running the updater, which follows its OpMode.
			if (firmwareUpdaterStateMachine != null)
				foreach (AsyncReader rdr in readerCollection)
					if (rdr.ipAddress == rdrProps.FindItem("IPAddress") && rdr.IsBusy())
					{
						firmwareUpdaterStateMachine.ProcessHeartbeatMessage(e.HeartbeatProperties);
						break;
					}
		}

		#endregion

		#region Reply Display Handlers

		private void DisplayConnectedAntennas(RFIDStatus status, bool[] value, string caller)
		{
			// Only the four ports with status labels are kept.
			DoInvokedUpdate<bool[]>((connected) =>
			{
				if (status == RFIDStatus.OK)
					Array.Copy(connected, connectedAntennasG, Math.Min(connected.Length, connectedAntennasG.Length));
				badAntennaSelection = currentView.UpdateConnectedAntennas(connectedAntennasG, antennaSequenceG);
			}, value);
		}

		private void DisplayExtendedErrorCode(RFIDStatus status, ushort value, string caller) =>
			DisplayUserMessage("Extended Error Code: 0x" + value.ToString("X4"));

		private void DisplayActiveAntenna(RFIDStatus status, uint value, string caller)
		{
			antennaNumber = value;
			DisplayEngineeringMessage("Active Antenna: " + value);
		}

		private void DisplayPoECounts(RFIDStatus status, byte[] value, string caller) =>
			DisplayEngineeringMessage("PoE Counts: " + string.Join(" ", value));

		#endregion
    }
}
