/*
 * These are the form's handlers for configuring the active RFID reader. Button handlers read the
 * form's controls, validate them, send set commands to readerCollection[activeReaderIndex] (also
 * reached as ActiveReader) and usually then send the matching get command. Display callbacks take
 * a reader reply (status, payload, caller) and write it back into the controls through Invoke or
 * DoInvokedUpdate. Most handlers first require SetupCommunications(false) to return true. They
 * share the list selection in lstSensors, gIPAddress for messages, modeList for link modes, and
 * button captions that carry read and EPIC state. The tag-access helpers validate text boxes
 * before commands are built elsewhere.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Threading;
using System.IO.Ports;
using RFID;
using RFID.Reader;
using AsyncRFIDReader;
using Newtonsoft.Json;

namespace rfid_console
{
	public partial class JalraLia : Form
	{
		#region Helper Functions

		// Display the Product's Build Version
		[Helper]
		private void DisplayBuildVersion( RFID.Reader.RFIDStatus status, string buildVersion, string caller )
		{
			// The reported build version is handed to the lambda as buildVer, and nothing else
			// from the reply is used.
			DoInvokedUpdate(( string buildVer ) =>
			{
				var selectedItems = this.lstSensors.SelectedItems;

				// If nothing is selected in lstSensors, the version is dropped and the manual
				// entries are not saved.
				if ( selectedItems.Count > 0 )
				{
					var selItem = (JalraLiaProperties)selectedItems[ 0 ].Tag;
					// The version is stored and shown only for a list entry whose "Manual"
					// property is "Yes". The save below runs for any selected entry.
					if ( selItem.FindItem( "Manual" ) == "Yes" )
					{
						selItem[ "ReaderVersion" ] = buildVer;
						this.lblFirmwareVersion.Text = buildVer;
						this.tsBuildNumber.Text = buildVer;
					}

					// This runs whether or not the entry is manual, so every selected-reader reply
					// writes the manual entry list.
					this.SaveReaderListManualEntries();
				}
			}, buildVersion );
		}

		// Display Readers Module Id
		// results[0] = Module Part Number
		// results[1] = Firmware Id
		// results[2] = Product Id
		[Helper]
		private void DisplayModuleIds( RFID.Reader.RFIDStatus status, string[] moduleIds, string Caller )
		{
			DoInvokedUpdate(( string[] x ) =>
			{
				// Only entries 1 and 2 are shown. The part number in entry 0 is not displayed by
				// this callback.
				txtFirmwareId.Text = x[ 1 ];
				// Drm-less build was build 3.1.7, hence the use of it as the dividing line here.
				if( ActiveReader.modType != RFID.Reader.MODULE_TYPE.SIMULATOR && x[ 1 ].CompareTo( "3.1.7" ) >= 0 )
					ActiveReader.GetDrmState();

				// The firmware id fills both txtFirmwareId and lblModuleBuild.
				this.lblModuleBuild.Text = x[ 1 ];
				this.txtReaderId.Text = x[ 2 ];
			}, moduleIds );
		}

		#endregion // Helper Functions

		#region RF Parameters: Search, Session, Gen2

		/// <summary>
		/// Clear gen 2 params comboboxes
		/// </summary>
		[FunctionGroup( "RF Parameters: Search, Session, Gen2" )]
		[Helper]
		private void ClearGen2Params()
		{
			// A ComboBox SelectedIndex of -1 means no selection. btnSetGen2Params_Click calls this
			// between set and get so the boxes stay blank until the reader's reply refills them.
			int noneSelected = -1;

			this.cbxAlgorithm.SelectedIndex = noneSelected;
			this.cbxStartQ.SelectedIndex = noneSelected;
			this.cbxMinQ.SelectedIndex = noneSelected;
			this.cbxMaxQ.SelectedIndex = noneSelected;
			this.cbxLinkFreq.SelectedIndex = noneSelected;
			this.cbxTarget.SelectedIndex = noneSelected;
			this.cbxAction.SelectedIndex = noneSelected;
			this.cbxTruncate.SelectedIndex = noneSelected;
			this.cbxGen2Session.SelectedIndex = noneSelected;
			this.cbxQTarget.SelectedIndex = noneSelected;
			this.cbxSel.SelectedIndex = noneSelected;
			this.cbxDR.SelectedIndex = noneSelected;
			this.cbxM.SelectedIndex = noneSelected;
			this.cbxTRext.SelectedIndex = noneSelected;
		}

		/// <summary>
		/// Display gen2 parameters values in the ui.
		/// </summary>
		[Helper]
		private void DisplayGen2Parameters( RFID.Reader.RFIDStatus status, byte[] gen2Params, string caller )
		{
			// Control.Invoke runs the delegate on the form's UI thread and blocks the calling
			// thread until it finishes.
			this.Invoke( (MethodInvoker)delegate
			{
				// Only bytes 0 to 3 are decoded. Byte 0: bit 0 Algorithm, bit 1 Truncate, bits 2-4
				// Action, bits 5-7 Target. Byte 1: Start Q in the high nibble, Min Q in the low
				// nibble. Byte 2: Max Q in the high nibble, bit 3 DR, bits 1-2 M, bit 0 TRext.
				// Byte 3: bits 0-2 link frequency, bit 3 Q-Target, bits 4-5 Session, bits 6-7 Sel.
				// The setter below uses the same layout.
				this.cbxAlgorithm.SelectedIndex = gen2Params[ 0 ] & 0x01;		// Algorithm 
				// For example, byte 1 = 0x42 gives Start Q index 3 (Q 4) and Min Q index 2. A
				// Start Q nibble of 0 yields index -1, which leaves the box unselected.
				this.cbxStartQ.SelectedIndex = ( ( gen2Params[ 1 ] >> 4 ) & 0x0f ) - 1; // Start Q (Adjust by one because index starts at 1)
				this.cbxMinQ.SelectedIndex = gen2Params[ 1 ] & 0x0f;				// Min Q
				this.cbxMaxQ.SelectedIndex = ( gen2Params[ 2 ] >> 4 ) & 0x0f;		// Max Q
				this.cbxLinkFreq.SelectedIndex = gen2Params[ 3 ] & 0x07;				// Down Link Mod
				this.cbxTarget.SelectedIndex = ( gen2Params[ 0 ] >> 5 ) & 0x07;		// Target
				this.cbxAction.SelectedIndex = ( gen2Params[ 0 ] >> 2 ) & 0x07;		// Action
				this.cbxTruncate.SelectedIndex = ( gen2Params[ 0 ] >> 1 ) & 0x01;		// Truncate
				this.cbxGen2Session.SelectedIndex = ( gen2Params[ 3 ] >> 4 ) & 0x03;		// Session
				// Q-Target is a single bit, so only index 0 or 1 can come from here. Index 2 is
				// restored only by DisplaySearchMode.
				this.cbxQTarget.SelectedIndex = ( gen2Params[ 3 ] >> 3 ) & 0x01;		// Q-Target
				this.cbxSel.SelectedIndex = ( gen2Params[ 3 ] >> 6 ) & 0x03;		// Sel
				this.cbxDR.SelectedIndex = ( gen2Params[ 2 ] >> 3 ) & 0x01;		// DR
				this.cbxM.SelectedIndex = ( gen2Params[ 2 ] >> 1 ) & 0x03;		// M
				this.cbxTRext.SelectedIndex = gen2Params[ 2 ] & 0x01;		// TRext
			} );
		}

		/// <summary>
		/// Set the search mode from the UI.
		/// </summary>
		private void btnSetGen2Params_Click( object sender, EventArgs e )
		{
			// If communications cannot be set up, nothing is validated or sent.
			if( !SetupCommunications( false ) ) return;
			// Only bytes 0 to 3 are filled, so bytes 4 to 7 are sent as zero.
			byte[] gen2Params = new byte[ 8 ];

			// The Q range is checked only when Algorithm index 1 is chosen. Start Q's index is one
			// below its value, while Min Q and Max Q indexes equal their values. For example,
			// Start Q index 3 (Q 4) passes with Min 2 and Max 6, but fails with Max 3.
			if ( this.cbxAlgorithm.SelectedIndex == 1 ) {
				if ( this.cbxMaxQ.SelectedIndex < this.cbxMinQ.SelectedIndex ) {
					MessageBox.Show( "Max Q must be larger than Min Q" );
					return;
				}
				else if ( ( this.cbxStartQ.SelectedIndex + 1 ) < this.cbxMinQ.SelectedIndex
					   || ( this.cbxStartQ.SelectedIndex + 1 ) > this.cbxMaxQ.SelectedIndex ) {
					MessageBox.Show( "Start Q must be greater than Min Q and less than Max Q" );
					return;
				}
			}

			// Each field is ORed into a zeroed byte at the bit positions that
			// DisplayGen2Parameters decodes, so a round trip returns the same selections.
			gen2Params[ 0 ] |= (byte)this.cbxAlgorithm.SelectedIndex; // Algorithm 
			gen2Params[ 1 ] |= (byte)( ( this.cbxStartQ.SelectedIndex + 1 ) << 4 ); // Start Q (Adjust by one because index starts at 1)
			gen2Params[ 1 ] |= (byte)this.cbxMinQ.SelectedIndex;				// Min Q
			gen2Params[ 2 ] |= (byte)( this.cbxMaxQ.SelectedIndex << 4 );		// Max Q
			gen2Params[ 3 ] |= (byte)this.cbxLinkFreq.SelectedIndex;				// Down Link Mod
			gen2Params[ 0 ] |= (byte)( this.cbxTarget.SelectedIndex << 5 );		// Target
			gen2Params[ 0 ] |= (byte)( this.cbxAction.SelectedIndex << 2 );		// Action
			gen2Params[ 0 ] |= (byte)( this.cbxTruncate.SelectedIndex << 1 );		// Truncate
			gen2Params[ 3 ] |= (byte)( this.cbxGen2Session.SelectedIndex << 4 );		// Session
			// Q-Target index 2 has no bit of its own. It is sent as bit value 0, and search mode 0
			// is sent instead of 1 (see searchmodefortarget).
			int qTargetSelectedIndex = this.cbxQTarget.SelectedIndex;
			if( this.cbxQTarget.SelectedIndex == 2 )
				qTargetSelectedIndex = 0;
			gen2Params[ 3 ] |= (byte)( qTargetSelectedIndex << 3 );		// Q-Target
			gen2Params[ 3 ] |= (byte)( this.cbxSel.SelectedIndex << 6 );		// Sel
			gen2Params[ 2 ] |= (byte)( this.cbxDR.SelectedIndex << 3 );		// DR
			gen2Params[ 2 ] |= (byte)( this.cbxM.SelectedIndex << 1 );		// M
			gen2Params[ 2 ] |= (byte)this.cbxTRext.SelectedIndex;		// TRext

			byte searchmodefortarget = 1;
			if( this.cbxQTarget.SelectedIndex == 2 )
				searchmodefortarget = 0;

			// Order: write Gen2 parameters, blank the boxes, request them back, then write and
			// read back the search mode. A search mode reply of 0 sets Q-Target to index 2 again.
			this.messageResult.Clear();
			this.DisplayUserMessage( string.Format( "Setting Gen2 parameters for {0}", gIPAddress ) );
			readerCollection[ activeReaderIndex ].SetGen2Parameters( gen2Params );
			ClearGen2Params();
			readerCollection[ activeReaderIndex ].GetGen2Parameters();
			readerCollection[ activeReaderIndex ].SetSearchMode( searchmodefortarget );
			readerCollection[ activeReaderIndex ].GetSearchMode();
		}

		#endregion // RF Parameters: Search, Session, Gen2

		#region Link Parameters

		/// <summary>
		/// Selects the RF mode in the link parameters list.
		/// </summary>
		[Helper]
		private void DisplayRfMode( RFID.Reader.RFIDStatus status, byte rfMode, string caller )
		{
			DoInvokedUpdate(( byte x ) =>
			{
				// This is a linear search of modeList by modeNumber. If no entry matches the
				// reported mode, the current selection is left unchanged.
				for ( int i = 0; i < modeList.Length; ++i ) {
					if ( modeList[ i ].modeNumber == x ) {
						cbxLinkParameters.SelectedIndex = i;
						break;
					}
				}
			}, rfMode );
		}

		/// <summary>
		/// Sets the link parameters from the UI.
		/// </summary>
		private void btnSetLinkParameters_Click( object sender, EventArgs e )
		{
			// The reader's RF mode is set from the chosen modeList entry. Mode number 4 also needs
			// tag population, dwell time and module checks, plus the Q and time parameters
			// computed further down.
			if( !SetupCommunications( false ) ) return;
			messageResult.Clear();

			int desiredTagPop = 0;
			double desiredAntDwellTime = 0d;
			try {
				// With no list item selected, SelectedIndex is -1 and indexing modeList throws.
				// The catch below turns that into the "must choose" message.
				if ( modeList[ cbxLinkParameters.SelectedIndex ].modeNumber == 4 ) {
					// The tag population must parse as an int greater than 0. The dwell time must
					// parse as a double and values below 100 are rejected.
					if( !int.TryParse( txtTagPop.Text, out desiredTagPop ) || desiredTagPop <= 0) {
						MessageBox.Show( "Invalid value for the estimated tag population." + Environment.NewLine + "Value must be positive number" );
						return;
					}
					if( !double.TryParse( txtAntennaDwellTime.Text, out desiredAntDwellTime ) || desiredAntDwellTime < 100 ) {
						MessageBox.Show( "Invalid value for the antenna dwell time." + Environment.NewLine + "Value must be greater than 100 milliseconds" );
						return;
					}
					// Expresso mode is set up only on module types B and C; nothing is sent for others.
					if ( ActiveReader.modType != MODULE_TYPE_B && ActiveReader.modType != MODULE_TYPE_C ) {
						MessageBox.Show( "Expresso mode is not valid for M701 units." );
						return;
					}
				}
			}
			catch ( Exception ) {
				MessageBox.Show( "You must choose one of the items in the Link Parameters list." );
				return;
			}

			// The RF mode is written and read back before any Expresso parameters are sent.
			messageResult.AppendText( string.Format( "Setting RF Mode for {0}", gIPAddress ) + Environment.NewLine );
			ActiveReader.SetRfMode(modeList[cbxLinkParameters.SelectedIndex].modeNumber);
			ActiveReader.GetRFMode();

			// Start Q is floor(log2(population)) + 1, clamped to 3..15. For a population of 100,
			// log2 is 6.64, so phase 1 is 7 and phase 2 is 5. For 5, the result 3 stays 3 for both
			// phases. For 1, log2 is 0, so 1 is raised to 3. Phase 2 drops by 2 only when phase 1
			// is above 4.
			if ( modeList[ cbxLinkParameters.SelectedIndex ].modeNumber == 4 ) {
				// Calculate Q values for EXPRESSO Mode
				byte phase1StartQ = (byte)Math.Min( Math.Max( (int)Math.Truncate(Math.Log(desiredTagPop)/Math.Log(2) ) + 1, 3 ), 15 );
				byte phase2StartQ = phase1StartQ > 4 ? (byte)( phase1StartQ - 2) : phase1StartQ;
				Console.WriteLine( "Start Q: phase1 = {0}, phase2 = {1}", phase1StartQ, phase2StartQ );

				// Results below 150 are raised to 150 before the cast to ushort.
				ushort phase1Time = (ushort)Math.Max( desiredTagPop / EXPRESSO_READ_RATE * EXPRESSO_READ_RATE, 150d );

				// Readers with direct support get only the phase 1 time and phase 2 Start Q;
				// phase1StartQ is printed but not sent. Other readers get population, dwell time,
				// fixed Q values, antenna sequence index and read power.
				if ( HasDirectExpressoModeSupport( ActiveReader ) )
					ActiveReader.SetExpressoModeParameters( phase1Time, phase2StartQ );
				else {
					double desiredReadPower = (double)nudReadPower1.Value;
					int desiredAntSeqIndex = cbxSeq1.SelectedIndex;
					// Module type B takes sequence indexes in a different order: 1 and 3 are
					// swapped, while 0 and 2 stay the same. For example, UI index 1 is sent as 3.
					if ( ActiveReader.modType == MODULE_TYPE_B )
						desiredAntSeqIndex = new int[] { 0, 3, 2, 1 }[ desiredAntSeqIndex ];
					int minQ = 3;
					int maxQ = 1;
					ActiveReader.SetExpressoModeParameters(	desiredTagPop,
															desiredAntDwellTime,
															minQ,
															maxQ,
															desiredAntSeqIndex,
															desiredReadPower );
				}
			}

			// The search mode is read back for every mode. Expresso parameters are read back only
			// where direct support exists, and that reply feeds DisplayExpressoModeParameters.
			ActiveReader.GetSearchMode();

			if ( HasDirectExpressoModeSupport( ActiveReader ) )
				ActiveReader.GetExpressoModeParameters();
        }

        private void DisplayExpressoModeParameters( RFID.Reader.RFIDStatus status, RFID.Reader.ExpressoModeParameters expressoParams, string caller )
		{
			// The phase 1 time is multiplied and divided by the same constant, and the int result
			// is shown in the tag population box.
			int desiredTagPop = (int)( expressoParams.phase1Time * EXPRESSO_READ_RATE / EXPRESSO_READ_RATE );
			DoInvokedUpdate(( string x ) => txtTagPop.Text = x, desiredTagPop.ToString() );
		}

		/// <summary>
		/// Command event handler for cbxLinkParameters. Enable the tag population textbox when Expresso mode is chosen in cbxLinkParameters.
		/// </summary>
		private void cbxLinkParameters_SelectedIndexChanged( object sender, EventArgs e )
		{
			// Only the tag population box follows the mode. The dwell time box is not toggled
			// here.
			bool expressoModeEnabled = modeList[cbxLinkParameters.SelectedIndex].modeNumber == 4;
			txtTagPop.Enabled = expressoModeEnabled;
		}

		#endregion // Link Parameters

		#region EPIC

		/// <summary>
		/// Sets the AFE mode to on or off from the UI
		/// </summary>
		private void btnToggleEpicActiveState_Click( object sender, EventArgs e )
		{
			if( !SetupCommunications( false ) ) return;
			messageResult.Clear();

			// Whether to enable or disable is read from the button caption, which DisplayEpicInfo
			// sets from the last status reply. The toggle therefore depends on that display having
			// run.
			AsyncRFIDReader.EpicInfo epicInfo = new EpicInfo();
			// The mode byte is the AFE combo's index, the same value DisplayEpicInfo writes back.
			epicInfo.epicMode = (byte)cbxAfecMode.SelectedIndex;
			epicInfo.epicEnabled = btnToggleEpicActiveState.Text == "Enable EPIC in Reader";
			ActiveReader.SetEpicMode( epicInfo );
			ActiveReader.GetEpicStatus();
		}

		/// <summary>
		/// Displays the AFE Mode and active state in the UI
		/// </summary>
		[Helper]
		private void DisplayEpicInfo( RFID.Reader.RFIDStatus status, AsyncRFIDReader.EpicInfo EpicInfo, string caller )
		{
			DoInvokedUpdate(( AsyncRFIDReader.EpicInfo epicInfo ) =>
			{
				// An out-of-range mode makes SelectedIndex throw before the labels below are
				// updated. The exception is only written to the console.
				try {
					cbxAfecMode.SelectedIndex = epicInfo.epicMode;

					if ( epicInfo.customerKeyLoaded )
						lblCustomerKeyStatus.Text = "Customer Key Loaded -- Customer Id: " + epicInfo.customerId + ", Codec: " + epicInfo.codecId;
					else
						lblCustomerKeyStatus.Text = "Customer Key Not Loaded";

					// These captions are the state that btnToggleEpicActiveState_Click reads, so
					// they must stay in step with its comparison string.
					if ( epicInfo.epicEnabled ) {
						lblEpicActiveState.Text = "EPIC Enabled in Reader";
						btnToggleEpicActiveState.Text = "Disable EPIC in Reader";
					} else {
						lblEpicActiveState.Text = "EPIC Disabled in Reader";
						btnToggleEpicActiveState.Text = "Enable EPIC in Reader";
					}
				}
				catch ( Exception exc ) {
					Console.WriteLine( exc.Message );
				}

			}, EpicInfo );
		}

		#endregion //  EPIC

		#region M200 Extensions

		#region Test Routines

        /// <summary>
        /// Displays the reply of an M200 register poke.
        /// </summary>
        [Helper]
        private void DisplayM200RegisterPokeResults( RFID.Reader.RFIDStatus status, byte[] results, string caller ) => DisplayUserMessage( $"M200 reply: {System.BitConverter.ToString(results)}" );

		#endregion // Test Routines

		#endregion // M200 Extensions

		#region Helper Functions

		/// <summary>
		/// Display the Product's Search Mode
		/// </summary>
		[Helper]
		private void DisplaySearchMode( RFID.Reader.RFIDStatus status, byte searchMode, string caller )
		{
			// Only search mode 0 changes the form, selecting Q-Target index 2. Any other value
			// leaves what the Gen2 reply selected.
			DoInvokedUpdate( ( byte x ) => {
				if ( x == 0 )
					this.cbxQTarget.SelectedIndex = 2;
			}, searchMode );
		}
		#endregion // Helper Functions

        #region Get/Set Reader Name, Type & Configuration

        /// <summary>
        /// Sets the reader name from the UI.
        /// </summary>
        [FunctionGroup( "Get/Set Reader Name, Type & Configuration" )]
        private void btnSetReaderName_Click( object sender, EventArgs e )
		{
			// The message area is blanked first, then the name is trimmed and must be 1 to 31
			// characters. Invalid names produce a message only, and nothing is sent.
			if( !SetupCommunications( false ) ) return;
			DisplayUserMessage( "" );
			string readerName = txtReaderName.Text.Trim();
			if( readerName == "" ) {
				DisplayUserMessage( "The reader name cannot be empty." );
			}
			else if( readerName.Length > 31 ) {
				DisplayUserMessage( "The reader name cannot be longer than 31 characters." );
			}
			else {
				DisplayUserMessage( string.Format( "Setting Reader Name {0}", gIPAddress ) );
				ActiveReader.SetReaderName( readerName );
			}
		}

		/// <summary>
		/// Gets the reader configuration from the ui.
		/// </summary>
		private void btnGetReaderConfig_Click( object sender, EventArgs e )
		{
			if( !SetupCommunications( false ) ) return;
			// This request reports into the engineering messages box, not messageResult.
			txtEngineeringMessages.Clear();
			txtEngineeringMessages.AppendText( string.Format( "Getting Reader Configuration {0}", gIPAddress ) + Environment.NewLine );
			readerCollection[ activeReaderIndex ].GetReaderConfiguration();
		}

		/// <summary>
		/// Displays the reader configuration to the status text box.
		/// </summary>
		[Helper]
		private void DisplayReaderConfiguration( RFID.Reader.RFIDStatus status, RFID.Reader.ReaderConfig readerConfig, string caller )
		{
			// The configuration reply fills read-only counts, and the DC input flag is shown as
			// "Yes" or "No".
			this.Invoke( (MethodInvoker)delegate
			{
				txtCfgNumAntennas.Text = readerConfig.numberOfAntennas.ToString();
				txtCfgNumEthernetPorts.Text = readerConfig.numberOfEthernetPorts.ToString();
				txtCfgNumGPIs.Text = readerConfig.numberOfGPIs.ToString();
				txtCfgNumGPOs.Text = readerConfig.numberOfGPOs.ToString();
				txtHasDCInput.Text = readerConfig.hasDCInput ? "Yes" : "No";
			} );
		}

		#endregion Get/Set Reader Name, Type & Configuration

		#region Tag Access Command Handling

		/// <summary>
		/// The check fails at -150 or below, boundary included. On failure the write messages are
		/// cleared and a prompt to move the tag and inventory again is shown.
		/// </summary>
		[FunctionGroup( "Tag Access Command Handling" )]
		private bool CheckRSSIThreshold( string epc )
		{
			double rssiValue = GetDictionaryRSSI( epc );

			const double minimumTagRSSI = -150.0d;

			if( rssiValue <= minimumTagRSSI ) {
				txtWriteTagsMessages.Clear();
				DisplayTagAccessMessage( "" );
				DisplayTagAccessMessage( "Tag signal is too low to commission." );
				DisplayTagAccessMessage( "" );
				DisplayTagAccessMessage( "Move tag closer and inventory tags again." );
				return false;
			} else return true;
		}

		/// <summary>
		/// When the box is blank, accessPassword keeps whatever the caller passed in. Otherwise the
		/// text is parsed as base-16, and any parse failure, including a value over 32 bits, gives
		/// the message and false.
		/// </summary>
		private bool ValidateAccessPassword( ref uint accessPassword )
		{
			try {
				if( txtAuthenticatingAccessPassword.Text.Trim() != "" )
					accessPassword = Convert.ToUInt32( txtAuthenticatingAccessPassword.Text.Trim(), 16 );
			}
			catch {
				DisplayTagAccessMessage( "Access Password contains bad characters." );
				DisplayTagAccessMessage( "    Passwords can only contain [0-9A-F] with no spaces or special characters." );
				return false;
			}
			return true;
		}

		/// <summary>
		/// Writes only entry 3, the user bank's start word. A shorter array also lands in the catch
		/// and is reported as a bad offset. An empty box gives offset 0, and the hex style accepts
		/// up to FFFF with no prefix.
		/// </summary>
		private bool ValidateUserDataOffset( ushort[] dataBankAddress )
		{
			try {
				string offset = txtUserDataOffset.Text.Trim();
				ushort userOffset = 0;
				// Both branches index the array, so a null array also ends in the catch below.
				if( offset == "" ) dataBankAddress[ 3 ] = 0;
				else {
					if ( ushort.TryParse( offset, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out userOffset ) ) {
						dataBankAddress[ 3 ] = userOffset;
					}
					else {
						DisplayTagAccessMessage( "User Data offset was invalid." );
						DisplayTagAccessMessage( "    Offset must be a valid hex number." );
						return false;
					}
				}
			}
			catch {
				DisplayTagAccessMessage( "User Data offset was invalid." );
				DisplayTagAccessMessage( "    Offset must be a valid hex number." );
				return false;
			}
			return true;
		}

		/// <summary>
		/// Each pass flips one random bit in a random word from index 2 upward, so words 0 and 1
		/// are never changed. The same bit can be hit twice and flipped back. Because the count is
		/// decimal, 2.5 gives three passes (i = 0, 1, 2).
		/// </summary>
		private static void AddRandomDataErrors(ref AsyncRFIDReader.TagData tagData, decimal numberOfErrors )
		{
			// TestErrors
			System.Random random = new System.Random();

			for( int i = 0; i < numberOfErrors; ++i ) {
				int dataindex = 2 + random.Next( tagData.dataWordLength - 2 );
				ushort mask = (ushort)( 1 << random.Next( 16 ) );
				tagData.data[ dataindex ] ^= mask;
			}
		}

		/// <summary>
		/// Controls are found by name, searching child controls too. EPC, user memory and the three
		/// FEC boxes use suffixes 1 to 8, and TID only 1 to 6, so "txtTID7" is never looked up.
		/// </summary>
		[Helper]
		public void clearTagDataFields()
		{
			this.txtAccessPassword.Text = "";
			this.txtKillPassword.Text = "";
			this.txtEpcCRC.Text = "";
			this.txtEpcPC.Text = "";

			for ( int i = 1; i <= 8; ++i ) {
				if ( i <= 6 )
					( ( System.Windows.Forms.TextBox ) this.Controls.Find( "txtTID" + i.ToString(), true )[ 0 ] ).Text = "";
				( ( System.Windows.Forms.TextBox ) this.Controls.Find( "txtEPC" + i.ToString(), true )[ 0 ] ).Text = "";
				// If a FEC box is not found, Find returns an empty array and [0] throws. Only the
				// rest of that FEC group for that i is skipped, and the user memory box is still
				// cleared.
				try {
					( ( System.Windows.Forms.TextBox ) this.Controls.Find( "txtFEC_0" + i.ToString(), true )[ 0 ] ).Text = "";
					( ( System.Windows.Forms.TextBox ) this.Controls.Find( "txtFEC_1" + i.ToString(), true )[ 0 ] ).Text = "";
					( ( System.Windows.Forms.TextBox ) this.Controls.Find( "txtFEC_2" + i.ToString(), true )[ 0 ] ).Text = "";
				} catch ( Exception exc ) {
					Console.WriteLine( exc.Message );
				}
				( ( System.Windows.Forms.TextBox ) this.Controls.Find( "txtUM" + i.ToString(), true )[ 0 ] ).Text = "";
			}
		}
		#endregion // Tag Access Command Handling

		#region POE

		#region POE Query and Control

		/// <summary>
		/// Fetches status of all POE switches from the UI.
		/// </summary>
		[FunctionGroup( "POE Query and Control" )]
		private void btnGetPOESetup_Click( object sender, EventArgs e )
		{
			// This only requests the PoE setup; nothing on the form changes here.
			if( !SetupCommunications( false ) ) return;
			messageResult.Clear();
			readerCollection[ activeReaderIndex ].GetPOESetup();
		}

		/// <summary>
		/// Takes the PoE Switch Status Byte and retrieves the NC checkbox values.
		/// </summary>
		[Helper]
		private void DisplayNcSwitchStatus( RFID.Reader.RFIDStatus status, byte[] ncSwitchStatus, string caller )
		{
			this.Invoke( (MethodInvoker)delegate
			{
				// Normally-closed boxes are inverted: a 0 from the reader shows as checked.
				// btnUpdateNCSetup_Click writes 0 for a checked box to match.
				chkNC1.CheckState = ( ncSwitchStatus[ 0 ] == 0 ) ? CheckState.Checked : CheckState.Unchecked;
				chkNC2.CheckState = ( ncSwitchStatus[ 1 ] == 0 ) ? CheckState.Checked : CheckState.Unchecked;
				chkNC3.CheckState = ( ncSwitchStatus[ 2 ] == 0 ) ? CheckState.Checked : CheckState.Unchecked;
				chkNC4.CheckState = ( ncSwitchStatus[ 3 ] == 0 ) ? CheckState.Checked : CheckState.Unchecked;
			} );
		}

		/// <summary>
		/// Takes the PoE Switch Status Byte and retrieves the NO checkbox values.
		/// </summary>
		[Helper]
		private void DisplayNoSwitchStatus( RFID.Reader.RFIDStatus status, byte[] noSwitchStatus, string caller )
		{
			this.Invoke( (MethodInvoker)delegate
			{
				// Normally-open boxes use direct sense: any nonzero value shows as checked.
				chkNO1.CheckState = ( noSwitchStatus[ 0 ] == 0 ) ? CheckState.Unchecked : CheckState.Checked;
				chkNO2.CheckState = ( noSwitchStatus[ 1 ] == 0 ) ? CheckState.Unchecked : CheckState.Checked;
				chkNO3.CheckState = ( noSwitchStatus[ 2 ] == 0 ) ? CheckState.Unchecked : CheckState.Checked;
				chkNO4.CheckState = ( noSwitchStatus[ 3 ] == 0 ) ? CheckState.Unchecked : CheckState.Checked;
			} );
		}

		/// <summary>
		/// Takes the PoE Switch Status Byte and retrieves the PSE checkbox values.
		/// </summary>
		[Helper]
		private void DisplayPseSwitchStatus( RFID.Reader.RFIDStatus status, byte[] pseSwitchStatus, string caller )
		{
			this.Invoke( (MethodInvoker)delegate
			{
				// Entries are in reverse port order: entry 3 drives PSE1 and entry 0 drives PSE4,
				// matching btnUpdatePseSetup_Click. Any nonzero value counts as on.
				chkPSE1.CheckState = ( pseSwitchStatus[ 3 ] == 0 ) ? CheckState.Unchecked : CheckState.Checked;
				chkPSE2.CheckState = ( pseSwitchStatus[ 2 ] == 0 ) ? CheckState.Unchecked : CheckState.Checked;
				chkPSE3.CheckState = ( pseSwitchStatus[ 1 ] == 0 ) ? CheckState.Unchecked : CheckState.Checked;
				chkPSE4.CheckState = ( pseSwitchStatus[ 0 ] == 0 ) ? CheckState.Unchecked : CheckState.Checked;
			} );

		}

		/// <summary>
		/// Takes the current, voltage readings and updates the UI.
		/// </summary>
		[Helper]
		private void DisplayPSEIVReadings( RFID.Reader.RFIDStatus status, uint[] ivValue, string caller )
		{
			this.Invoke( (MethodInvoker)delegate
			{
				// Entries 0 to 3 are the currents and entries 4 to 7 the voltages of ports 1 to 4.
				// Anything after 7 is ignored. Voltages are divided by 1,000,000, so 48,000,000
				// shows as 48.0.
				ClearIVReadings();

				// Update UI
				txtPSE_I1.Text = ( ivValue[ 0 ] / EXPRESSO_READ_RATE ).ToString( "F3" );
				// Currents are divided by EXPRESSO_READ_RATE and shown to three decimals. Voltages
				// are shown to one decimal.
				txtPSE_I2.Text = ( ivValue[ 1 ] / EXPRESSO_READ_RATE ).ToString( "F3" );
				txtPSE_I3.Text = ( ivValue[ 2 ] / EXPRESSO_READ_RATE ).ToString( "F3" );
				txtPSE_I4.Text = ( ivValue[ 3 ] / EXPRESSO_READ_RATE ).ToString( "F3" );
				txtPSE_V1.Text = ( ivValue[ 4 ] / 1000000.0 ).ToString( "F1" );
				txtPSE_V2.Text = ( ivValue[ 5 ] / 1000000.0 ).ToString( "F1" );
				txtPSE_V3.Text = ( ivValue[ 6 ] / 1000000.0 ).ToString( "F1" );
				txtPSE_V4.Text = ( ivValue[ 7 ] / 1000000.0 ).ToString( "F1" );
			} );
		}

		/// <summary>
		/// Sets the PoE Switches of the type Normally Closed from the UI
		/// </summary>
		private void btnUpdateNCSetup_Click( object sender, EventArgs e )
		{
			if( !SetupCommunications( false ) ) return;
			messageResult.Clear();

			// NC is encoded as 0 for checked and 1 for unchecked, the reverse of the NO encoding
			// below. The setup is read back afterwards.
			byte[] ncSwitchStatus = new byte[ 4 ];
			ncSwitchStatus[ 0 ] = (byte)( chkNC1.Checked ? 0 : 1 );
			ncSwitchStatus[ 1 ] = (byte)( chkNC2.Checked ? 0 : 1 );
			ncSwitchStatus[ 2 ] = (byte)( chkNC3.Checked ? 0 : 1 );
			ncSwitchStatus[ 3 ] = (byte)( chkNC4.Checked ? 0 : 1 );
			readerCollection[ activeReaderIndex ].SetNcSwitches( ncSwitchStatus );
			// Update the World Status
			readerCollection[ activeReaderIndex ].GetPOESetup();
		}

		/// <summary>
		/// Sets the PoE Switches of the type Normally Open from the UI
		/// </summary>
		private void btnUpdateNOSetup_Click( object sender, EventArgs e )
		{
			if( !SetupCommunications( false ) ) return;
			messageResult.Clear();

			// NO is encoded as 1 for checked and 0 for unchecked.
			byte[] noSwitchStatus = new byte[ 4 ];
			noSwitchStatus[ 0 ] = (byte)( chkNO1.Checked ? 1 : 0 );
			noSwitchStatus[ 1 ] = (byte)( chkNO2.Checked ? 1 : 0 );
			noSwitchStatus[ 2 ] = (byte)( chkNO3.Checked ? 1 : 0 );
			noSwitchStatus[ 3 ] = (byte)( chkNO4.Checked ? 1 : 0 );

			readerCollection[ activeReaderIndex ].SetNoSwitches( noSwitchStatus );
			// Update the World Status
			readerCollection[ activeReaderIndex ].GetPOESetup();
		}

		/// <summary>
		/// Sets the PoE Switches of the type Power Source Equipment from the UI
		/// </summary>
		private void btnUpdatePseSetup_Click( object sender, EventArgs e )
		{
			if( !SetupCommunications( false ) ) return;
			messageResult.Clear();

			// Entries are filled from PSE4 down to PSE1, and 3 is sent for on. The display treats
			// any nonzero value as on.
			byte[] pseSwitchStatus = new byte[ 4 ];
			pseSwitchStatus[ 0 ] = (byte)( chkPSE4.Checked ? 3 : 0 );
			pseSwitchStatus[ 1 ] = (byte)( chkPSE3.Checked ? 3 : 0 );
			pseSwitchStatus[ 2 ] = (byte)( chkPSE2.Checked ? 3 : 0 );
			pseSwitchStatus[ 3 ] = (byte)( chkPSE1.Checked ? 3 : 0 );

			readerCollection[ activeReaderIndex ].SetPseSwitches( pseSwitchStatus );
			// Update the World Status
			readerCollection[ activeReaderIndex ].GetPOESetup();
		}
		#endregion // POE Query and Control

		#region GPIO

		/// <summary>
		/// Sets the GPOs individually from the UI
		/// </summary>
		private void btnUpdateGPOs_Click( object sender, EventArgs e )
		{
			if( !SetupCommunications( false ) ) return;
			messageResult.Clear();

			// GPO1 to GPO4 map to bits 0 to 3. For example, GPO1 and GPO3 checked gives 0b0101 =
			// 5. GPIO state is requested right after.
			byte gpoStatus = 0;
			gpoStatus |= (byte)( this.chkGPO1.Checked ? 1 : 0 );
			gpoStatus |= (byte)( this.chkGPO2.Checked ? 2 : 0 );
			gpoStatus |= (byte)( this.chkGPO3.Checked ? 4 : 0 );
			gpoStatus |= (byte)( this.chkGPO4.Checked ? 8 : 0 );
			Console.WriteLine( "Setting GPO: " + gpoStatus.ToString() );
			readerCollection[ activeReaderIndex ].SetGPOState( gpoStatus );
			readerCollection[ activeReaderIndex ].GetGPIOSetup();
		}

		/// <summary>
		/// Retrieves the GPIO and GPO status and updates the UI
		/// </summary>
		[Helper]
		private void DisplayGPIOs( RFID.Reader.RFIDStatus status, byte gpoStatus, string caller )
		{
			this.Invoke( (MethodInvoker)delegate
			{
				Console.WriteLine( "Getting GPIOS: " + gpoStatus.ToString() );
				// One byte carries both groups: inputs in the high nibble (0x10 to 0x80 for GPI1
				// to GPI4) and outputs in the low nibble. For example, 0x31 checks GPI1, GPI2 and
				// GPO1.
				chkGPI1.CheckState = ( ( gpoStatus & 0x10 ) == 0 ) ? CheckState.Unchecked : CheckState.Checked;
				chkGPI2.CheckState = ( ( gpoStatus & 0x20 ) == 0 ) ? CheckState.Unchecked : CheckState.Checked;
				chkGPI3.CheckState = ( ( gpoStatus & 0x40 ) == 0 ) ? CheckState.Unchecked : CheckState.Checked;
				chkGPI4.CheckState = ( ( gpoStatus & 0x80 ) == 0 ) ? CheckState.Unchecked : CheckState.Checked;
				chkGPO1.CheckState = ( ( gpoStatus & 0x01 ) == 0 ) ? CheckState.Unchecked : CheckState.Checked;
				chkGPO2.CheckState = ( ( gpoStatus & 0x02 ) == 0 ) ? CheckState.Unchecked : CheckState.Checked;
				chkGPO3.CheckState = ( ( gpoStatus & 0x04 ) == 0 ) ? CheckState.Unchecked : CheckState.Checked;
				chkGPO4.CheckState = ( ( gpoStatus & 0x08 ) == 0 ) ? CheckState.Unchecked : CheckState.Checked;
			} );
		}

		/// <summary>
		/// Sets the 24V State and Activate on Startup with the 24V State
		/// from the UI
		/// </summary>
		private void btnUpdate24V_Click( object sender, EventArgs e )
		{
			if( !SetupCommunications( false ) ) return;
			messageResult.Clear();

			// Entry 0 is the 24V state and entry 1 is activate-on-startup, the same order
			// Display24VStatus reads.
			bool[] states = new bool[ 2 ];
			states[ 0 ] = chk24VState.Checked;
			states[ 1 ] = chkActivateOnStartup.Checked;

			readerCollection[ activeReaderIndex ].Set24VConfiguration( states );
			// Update the World Status
			readerCollection[ activeReaderIndex ].Get24VStatus();
		}

		/// <summary>
		/// Takes the 24V status and retrieves the chk24V and chkActivateOnStart checkbox values.
		/// </summary>
		[Helper]
		private void Display24VStatus( RFID.Reader.RFIDStatus status, bool[] statuses, string caller )
		{
			this.Invoke( (MethodInvoker)delegate
			{
				bool enabled = statuses[ 0 ];
				bool activateOnStartup = statuses[ 1 ];
				chk24VState.CheckState = !enabled ? CheckState.Unchecked : CheckState.Checked;
				chkActivateOnStartup.CheckState = !activateOnStartup ? CheckState.Unchecked : CheckState.Checked;
			} );
		}

		#endregion // GPIO

		#region Temperature Notifications

		/// <summary>
		/// Updates the Temperature Notification Settings from the UI
		/// </summary>
		private void btnUpdateTempAlerts_Click( object sender, EventArgs e )
		{
			if( !SetupCommunications( false ) ) return;
			messageResult.Clear();
			TemperatureNotificationSettings temperatureNotificationSettings = new AsyncRFIDReader.TemperatureNotificationSettings();

			// An empty box, text that is not a number, or an interval outside 0..65535 makes Parse
			// throw. Nothing is sent when that happens. The thresholds are parsed with the current
			// culture.
			try {
				temperatureNotificationSettings.notificationInterval = ushort.Parse( txtNotificationInterval.Text );
				temperatureNotificationSettings.alertInterval = ushort.Parse( txtAlertInterval.Text );
				temperatureNotificationSettings.warningThreshold = double.Parse( txtWarningThreshold.Text );
				temperatureNotificationSettings.alertThreshold = double.Parse( txtAlertThreshold.Text );
			}
			catch ( Exception ) {
				MessageBox.Show( this, "One of the Temperature Notification settings was not a valid number.", "Invalid Value" );
				return;
			}

			readerCollection[ activeReaderIndex ].SetTemperatureNotificationSettings( temperatureNotificationSettings );
			readerCollection[ activeReaderIndex ].GetTemperatureNotificationSettings();
		}

		/// <summary>
		/// Displays the Temperature Notification Settings in the UI.
		/// </summary>
		[Helper]
		private void DisplayTemperatureNotificationSettings( RFID.Reader.RFIDStatus status, TemperatureNotificationSettings tns, string caller )
		{
			this.Invoke( (MethodInvoker)delegate
			{
				txtNotificationInterval.Text = tns.notificationInterval.ToString();
				txtAlertInterval.Text = tns.alertInterval.ToString();
				// Thresholds are shown with two decimals, so 45.678 appears as 45.68.
				txtWarningThreshold.Text = tns.warningThreshold.ToString( "F2" );
				txtAlertThreshold.Text = tns.alertThreshold.ToString( "F2" );
			} );
		}

		#endregion // Temperature Notifications

		#region Save and Restore

		/// <summary>
		/// Saves the current configuration per the UI.
		/// </summary>
		private void btnSaveCurrentConfiguration_Click( object sender, EventArgs e )
		{
			if( !SetupCommunications( false ) ) return;
			// Only OK sends the save. Cancel or closing the box returns Cancel, and nothing is
			// sent.
			DialogResult result = MessageBox.Show( "Are you sure you want to save the current configuration?", "Save Current Configuration", MessageBoxButtons.OKCancel );
			if( result == DialogResult.OK ) {
				DisplayUserMessage( "" );
				DisplayUserMessage( string.Format( "Saving current configuration for {0}", gIPAddress ) );
				readerCollection[ activeReaderIndex ].SaveCurrentConfiguration();
			}
		}

		/// <summary>
		/// Restores the saved configuration from the UI.
		/// </summary>
		private void btnRestoreSavedConfig_Click( object sender, EventArgs e )
		{
			if( !SetupCommunications( false ) ) return;
			// The restore is sent only after OK; nothing on the form is refreshed here.
			DialogResult result = MessageBox.Show( "Are you sure you want to restore the saved configuration?", "Restore Configuration", MessageBoxButtons.OKCancel );
			if( result == DialogResult.OK ) {
				DisplayUserMessage( "" );
				DisplayUserMessage( string.Format( "Restoring saved configuration for {0}", gIPAddress ) );
				readerCollection[ activeReaderIndex ].RestoreSavedConfiguration();
			}
		}

		/// <summary>
		/// Restore the factory default configuration per the UI.
		/// </summary>
		private void btnResetToDefaultConfig_Click( object sender, EventArgs e )
		{
			if( !SetupCommunications( false ) ) return;
			// The factory reset is sent only after OK.
			DialogResult result = MessageBox.Show( "Are you sure you want to reset the configuration back to the default settings?", "Restore Configuration", MessageBoxButtons.OKCancel );
			if( result == DialogResult.OK ) {
				DisplayUserMessage( "" );
				DisplayUserMessage( string.Format( "Restoring default configuration for {0}", gIPAddress ) );
				readerCollection[ activeReaderIndex ].ResetToDefaultConfiguration();
			}
		}
		#endregion // Save and Restore
		#endregion // POE

		#region Antenna Settings

		/// <summary>
		/// Changes the antenna sequence and restarts reader.
		/// </summary>
		public void btnUpdateAntennaSequence_Click( object sender, EventArgs e )
		{
			// Read state comes from the button captions. A running continuous or concurrent read
			// is stopped through its own handler and flagged, then restarted once the new sequence
			// is sent.
			bool readInProgress = ( this.btnReadConcurrently.Text == "Stop Concurrent Read" || this.btnReadContinuous.Text == "Stop" );
			bool restartContinuousRead = false;
			bool restartConcurrentRead = false;
			// Restart the reader if it is reading
			if ( readInProgress ) {
				if ( this.btnReadContinuous.Text == "Stop" ) {
					this.btnReadContinous_Click( null, null );
					restartContinuousRead = true;
				}
				else if ( this.btnReadConcurrently.Text == "Stop Concurrent Read" ) {
					restartConcurrentRead = true;
					this.btnReadConcurrently_Click( null, null );
				}

				// Wait for reader to stop reading
				System.Threading.Thread.Sleep( 500 );
				ContinuousReadStopped();
			}

			if ( !SetupCommunications( false ) )
				return;

			messageResult.Clear();
			DisplayUserMessage( string.Format( "Updating antenna sequence for {0}", gIPAddress ) );
			ushort time = 0;

			// The dwell time must be a ushort of at least 50 ms. This is lower than the 100 ms
			// that Expresso mode requires from the same box.
			bool succeeded = ushort.TryParse( this.txtAntennaDwellTime.Text, out time );
			if ( !succeeded || time < 50 ) {
				DisplayUserMessage( "  The read time value is invalid." );
				DisplayUserMessage( "  The read time must be a number >= 50 ms." );
				DisplayUserMessage( "Updating antenna sequence failed." );
			}
			else {
				// Default the gap time to 500 milliseconds
				ushort gapTime = 500;

				// The gap time is read only when its box is visible and must be at least 1 ms.
				// Otherwise the default 500 ms is sent.
				if ( this.txtGapTime.Visible ) {
					succeeded = ushort.TryParse( this.txtGapTime.Text, out gapTime );
					if ( !succeeded || gapTime < 1 ) {
						DisplayUserMessage( "  The gap time value is invalid." );
						DisplayUserMessage( "  The gap time must be a number >= 1 ms." );
						DisplayUserMessage( "Updating antenna sequence failed." );
						return;
					}
				}

                // Dwell and gap times are written before the antenna sequence.
                readerCollection[activeReaderIndex].SetReadGapTimes(time, gapTime);

                // Build the Reader's Antenna Sequence
                var selectedItem = (JalraLiaProperties)this.lstSensors.SelectedItems[ 0 ].Tag;
                // Get Antenna Sequence from UI
                byte[] ant_seq = GetAntennaSequenceFromUI();
                // A list entry must be selected, and its antennaSequence must hold at least as
                // many entries as the UI sequence.
                System.Array.Copy( ant_seq, selectedItem.antennaSequence, ant_seq.Length );

                for ( int i = 0; i < ant_seq.Length; ++i )
                    selectedItem.antennaSequence[ i ] = ant_seq[ i ];
				// Update the datastore
				this.lstSensors.SelectedItems[ 0 ].Tag = selectedItem;

				// Set antenna sequence
				readerCollection[ activeReaderIndex ].SetAntennaReadSequence( ant_seq );
				
				// Restart continuous and concurrent reads
				if ( restartContinuousRead ) this.btnReadContinous_Click( null, null );
				if ( restartConcurrentRead ) this.btnReadConcurrently_Click( null, null );

                // The global copy is updated last and passed with connectedAntennasG to the view.
                // The view's result is kept in badAntennaSelection.
                for ( byte i = 0; i < ant_seq.Length; i++ ) {
                    antennaSequenceG[ i ] = ant_seq[ i ];
                }

                this.badAntennaSelection = currentView.UpdateConnectedAntennas( connectedAntennasG, antennaSequenceG );
            }
		}

		/// <summary>
		/// Gets the active antenna sequence as defined by the UI combo boxes.
		/// </summary>
		private byte[] GetAntennaSequenceFromUI()
		{
			// The count box is parsed as an int, and that many sequence combos are read in order.
			// For example, "3" reads cbxSeq[0] to cbxSeq[2].
			int numberOfActiveAntennas = int.Parse( this.numOfAntInSeq.Text );
			byte[] ant_seq = new byte[ numberOfActiveAntennas ];

			for ( int i = 0; i < numberOfActiveAntennas; ++i ) {
				ant_seq[ i ] = CbxAntennaValueToByte( cbxSeq[ i ].SelectedIndex );
			}

			return ant_seq;
		}

		/// <summary>
		/// Entry 0 is dwell time and entry 1 is gap time, the same order SetReadGapTimes takes
		/// them.
		/// </summary>
		[Helper]
		private void DisplayReadGapTimes( RFID.Reader.RFIDStatus status, ushort[] times, string caller )
		{
			this.Invoke( (MethodInvoker)delegate
			{
				txtAntennaDwellTime.Text = times[ 0 ].ToString();
				txtGapTime.Text = times[ 1 ].ToString();
			} );
		}
		#endregion // Antenna Settings
	}
}
