/*
 * Flashes firmware to a device over UDP from an Intel HEX file, one step per call to Next.
 * OpenFile counts the file's lines and checks its address range and length by building an
 * in-memory image, then keeps the reader open so later passes can rewind and reread it. Next walks
 * from READY_TO_CONNECT through connect, erase, program, verify and restart. Each step builds a
 * command in Buff, appends a CRC and hands it to PrepAndSendPacket, which frames, sends, retries
 * and copies reply values into fields such as the bootloader version and firmware CRC. Programming
 * progress is reported through OnProgressPercentage.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace AsyncRFIDReader {
	public class CodeUpdater {
		/// <summary>
		/// Values match the Intel HEX record type byte. Any other type byte is still cast to this
		/// enum and handled by the default branches of the parsers.
		/// </summary>
		public enum HEX_REC_TYPE {
			DATA_RECORD = 0,
			END_OF_FILE_RECORD = 1,
			EXT_SEG_ADRS_RECORD = 2,
			EXT_LIN_ADRS_RECORD = 4
		}
		public delegate void ProgressPercentageHandler(int iProgressPercentage);
		/// <summary>
		/// Parse state that is reused across all lines of one pass, so an extended address set by
		/// one record applies to every later data record until it is replaced.
		/// </summary>
		private class T_HEX_RECORD {
			public byte		RecDataLen	= 0;
			public uint		Address		= 0;
			public uint		MaxAddress	= 0;
			/// <summary>
			/// Starts at the highest value so the first data record always lowers it.
			/// </summary>
			public uint		MinAddress	= uint.MaxValue;
			public HEX_REC_TYPE	RecType		= HEX_REC_TYPE.DATA_RECORD;
			/// <summary>
			/// 256 bytes hold the largest data length a one-byte length field can give (255).
			/// </summary>
			public byte[]		Data		= new byte[256];
			public byte		CheckSum	= 0;
			public uint		ExtSegAddress	= 0;
			public uint		ExtLinAddress	= 0;
		}

		//TYPES
		public	enum UpdaterType	: int { APPLICATION = 0, BOOTLOADER=1, BOOTSTRAP=2 }
		/// <summary>
		/// Next advances with state + 1, so the order of the values from READY_TO_CONNECT to
		/// VERIFIED must match the order of the update steps.
		/// </summary>
		public	enum UpdaterStates	: int { IDLE = 0, READY_TO_CONNECT = 1, CONNECTED = 2, ERASED = 3, PROGRAMMED = 4, VERIFIED = 5, WAIT_FOR_RESTART = 6, ERROR = 7 }
						enum UpdaterCommands: int { READ_BL_VERSION = 1, ERASE_FLASH = 2, PROGRAM_FLASH = 3, READ_CRC = 4, START_APPLICATION = 5 }
	

		//CONSTANTS
		public	UpdaterType Type { get; set; }
		private const byte NumberOfRetries	= 5;
		/// <summary>
		/// Used as the socket ReceiveTimeout, which is in milliseconds.
		/// </summary>
		private const ushort udpReceiveTimeout	= 1500;
		/// <summary>
		/// SOH starts a frame and EOT ends it. Any of the three bytes appearing in the payload is
		/// sent with a DLE before it.
		/// </summary>
		private const byte SOH			= 0x01;
		private const byte EOT			= 0x04;
		private const byte DLE			= 0x10;		
		/// <summary>
		/// Number of hex lines packed into one PROGRAM_FLASH packet.
		/// </summary>
		private const byte MaxLinesInSendGroup	= 10;
	
		//VARIABLES
		byte[]			Buff;		//data after de-stuffing Tx and Rx
		ushort			BuffLen		= 0;
		
		byte[]			TxPacket;	//data as formatted and sent via udp to PC34 (includes start/stop bytes, stuffing
		ushort			TxPacketLen	= 0;
		
		byte[]			returnedResult;

		public bool		bReaderIsEnterprise	= false;
		public string		macAddress		= "";
		public string		sIPAddress		= "";
		public ushort		port			= 0;

		public byte		BLMajorNumber		= 0;
		public byte		BLMinorNumber		= 0;
		/// <summary>
		/// Set only from a READ_CRC reply. VerifyProgram clears it first, so a reply that carries
		/// no CRC leaves it at 0.
		/// </summary>
		private ushort		fwCRC			= 0;

		System.Net.Sockets.UdpClient     BLclient = null;
		System.Net.IPEndPoint    ep;
	
		public UpdaterStates	state;
		public string		hexFilename	= "";
		private StreamReader	hexFileReader = null;
		public int		hexFileLineCount = 0;
		public int		currentProgramLine = 0;

		public string		ErrorMessage = "";
	
		const int	KB		= 1024;
		const int	MB		= 1024*1024;
		const uint	BOOT_SECTOR_PROG_MEM_START	= 0x9FC00000;
		const uint	APPLICATION_PROG_MEM_START	= 0x9D000000;
		/// <summary>
		/// Static, so every instance shares one image. Filled with 0xFF before each build, and
		/// offsets come from PA_TO_VFA.
		/// </summary>
		static byte [] VirtualFlash = new byte[5*MB];

		public event ProgressPercentageHandler	OnProgressPercentage;
	
 
		public CodeUpdater( UpdaterType theType ) {
			this.Type = theType;

			BLclient = null;
			this.ep = null;

			Buff = new byte[1000];
			TxPacket = new byte[1000];
			returnedResult = new byte[100];
			this.state = UpdaterStates.IDLE;
		}
		

		/// <summary>
		/// Names the step that the next call to Next will carry out from the current state, which
		/// is why CONNECTED shows "Erasing ..." and ERASED shows "Programming ...".
		/// </summary>
		public string StateString() {
			switch( this.state ) {
				case UpdaterStates.IDLE: {
					if( this.Type == UpdaterType.APPLICATION )			return "Click \"Update Firmware\" Button to Update Reader Firmware.";
					else if( this.Type == UpdaterType.BOOTLOADER )			return "Click \"Update Bootloader\" Button to Update Bootloader.";
					else if( this.Type == UpdaterType.BOOTSTRAP )			return "Click \"Update Bootstrap\" Button to Update BOOTSTRAP.";
					else									return "Program error";
				}
				case UpdaterStates.READY_TO_CONNECT:		return "Connecting ..."; 
				case UpdaterStates.CONNECTED:			return "Erasing ...";
				case UpdaterStates.ERASED:			return "Programming ...";
				case UpdaterStates.PROGRAMMED:			return "Verifying ...";
				case UpdaterStates.VERIFIED:
				case UpdaterStates.WAIT_FOR_RESTART:		return "Restarting ...";
				default :					return "Program error";
			}
		}
		

			/// <summary>
			/// The line count taken here is what ProgramFlash later uses for progress. The reader
			/// is left at end of stream, and later passes rewind it through ResetHexStream.
			/// </summary>
			public bool OpenFile( string hexFilename ) {
				bool		bRT = false;
				string		s = "";
				try {
					this.hexFileLineCount = 0;
					this.hexFilename = hexFilename;
					this.hexFileReader = new StreamReader( this.hexFilename );
					while( (s = this.hexFileReader.ReadLine()) != null )	this.hexFileLineCount++;
					bRT = true;
				}
				catch ( Exception e ) {
					ErrorMessage = e.Message;
					bRT	    = false;
				}
				// Validation runs only after the line count succeeded, because it rereads the same
				// reader.
				if ( bRT == true ) {
					uint	    startAddress;
					uint	    progLen;
					ushort	crc;
					try {
						if ( !CalcHexFileAddressesAndCRC( out startAddress, out progLen, out crc ) ) {
							switch( this.Type ) {
								case UpdaterType.APPLICATION:	bRT = false; ErrorMessage = "Address range of hex file is not valid for the Application firmware."; break;
								case UpdaterType.BOOTLOADER:	bRT = false; ErrorMessage = "Address range of hex file is not valid for the Bootloader firmware."; break;
								case UpdaterType.BOOTSTRAP:	bRT = false; ErrorMessage = "Address range of hex file is not valid for the BOOTSTRAP firmware."; break;
								default:			bRT = false; ErrorMessage = "Program error: Unknown or no updater type specified."; break;
							}
						}
					}
					catch ( Exception e ) {
						// A line that is no hex record
						ErrorMessage = e.Message;
						bRT	    = false;
					}
				}
				
				// On any failure the reader is released, so a failed open leaves no file handle
				// behind.
				if ( bRT == false )		CloseFile();
				return bRT;
			}
		

	
		
			public void CloseFile() {
				if ( this.hexFileReader != null ) {
					this.hexFileReader.Close();
					this.hexFileReader = null;
				}
			}

		

			/// <summary>
			/// Needs an open reader from OpenFile.
			/// </summary>
			void ResetHexStream() {
					// StreamReader keeps its own buffer, so without discarding it ReadLine would
					// go on returning text read before the seek.
					this.hexFileReader.DiscardBufferedData();
					this.hexFileReader.BaseStream.Seek( 0, SeekOrigin.Begin );
			}

		
	
		/// <summary>
		/// Does nothing in IDLE, so the state must be set to READY_TO_CONNECT from outside. A
		/// failed step leaves the state unchanged so the next call repeats it, unless
		/// PrepAndSendPacket has switched it to ERROR. ErrorMessage is cleared first, so any
		/// message afterwards comes from this call.
		/// </summary>
		public bool Next() {
			bool result = false;
			ErrorMessage = "";
		
			switch (this.state) {
			case UpdaterStates.IDLE:
				break;
			case UpdaterStates.READY_TO_CONNECT: {
				int i = 0;
				// The post-increment test runs Connect up to six times: i is checked for 0 through
				// 5 before it exceeds NumberOfRetries.
				while ( result == false && i++ <= NumberOfRetries ) {
					result = Connect();
				}
				if ( result == true )	result = GetBootloaderVersion();
				else {
					ErrorMessage = "Unable to connect to selected sensor.";
					break;
				}
				// A connection alone does not advance the state. The bootloader must also answer
				// the version request.
				if ( result == true )	this.state = this.state + 1;
				else					ErrorMessage = "Unable to read bootloader version number.";
				break;
			}
			case UpdaterStates.CONNECTED:
				result = SendEraseCommand();
				if ( result == true )	this.state = this.state + 1;
				else					ErrorMessage = "Erase command failed.";
				break;
			case UpdaterStates.ERASED:
				result = ProgramFlash();
				if ( result == true )	this.state = this.state + 1;
				else					ErrorMessage = "Failed writing program to flash.";
				break;
			case UpdaterStates.PROGRAMMED:
				result = VerifyProgram();
				if ( result == true )	this.state = this.state + 1;
				else					ErrorMessage = "Flash not verified: " + ErrorMessage;
				break;
			// The file is closed before the restart command, and the state moves to
			// WAIT_FOR_RESTART whether or not the send worked.
			case UpdaterStates.VERIFIED:
				this.CloseFile();
				result = RestartApplication();
				this.state = UpdaterStates.WAIT_FOR_RESTART;
				break;
			}
			return result;
		}


		

		/// <summary>
		/// IPAddress.Parse throws on a malformed address, and that is caught here and returned as
		/// false.
		/// </summary>
		public bool Connect() {
			bool result = false;
			try {
				// A client left by an earlier update is closed, so each connect goes to the address
				// and port set now.
				if( this.BLclient != null )	Close();
				this.BLclient = new System.Net.Sockets.UdpClient();
				this.ep = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(this.sIPAddress), this.port);
				System.Console.WriteLine("IPAddress: " + this.sIPAddress + "; Port: " + this.port);

				// Sets the default remote endpoint, which the endpoint-less UdpClient.Send in
				// PrepAndSendPacket relies on.
				this.BLclient.Connect(this.ep);
				result = true; 
			}
			catch (Exception e) {
				System.Console.WriteLine("Connecting: " + e.ToString() );
				result = false;
			}
			return result;
		}
	

		private void Close() {
			this.BLclient.Close();
			this.BLclient = null;
			this.ep = null;
		}
	

		/// <summary>
		/// The reply is handled in PrepAndSendPacket, which stores its bytes into BLMajorNumber and
		/// BLMinorNumber.
		/// </summary>
		public bool GetBootloaderVersion() {
			this.BuffLen = 0;
			this.TxPacketLen = 0;
			
			//clear buf
			Array.Clear(Buff, 0, Buff.Length);
			
			Buff[this.BuffLen++] = (byte)UpdaterCommands.READ_BL_VERSION;
		
			//CRC
			ushort crcVal = CalculateCrc( Buff, 0, this.BuffLen );
			// The CRC is appended low byte first, as in every command built here, and covers only
			// the bytes before it.
			Buff[this.BuffLen++] = (byte)(crcVal & 0xFF);
			Buff[this.BuffLen++] = (byte)((crcVal >> 8) & 0xFF);
			
			return PrepAndSendPacket();
		}
		

		/// <summary>
		/// PrepAndSendPacket returns true for this command right after the send, without waiting
		/// for a reply.
		/// </summary>
		public bool RestartApplication() { 
			this.BuffLen = 0;
			this.TxPacketLen = 0;

			//Clear buf
			Array.Clear(Buff, 0, Buff.Length);
			
			Buff[this.BuffLen++] = (byte)UpdaterCommands.START_APPLICATION;
			
			//CRC
			ushort crcVal = CalculateCrc( Buff, 0, this.BuffLen );			
			Buff[this.BuffLen++] = (byte)crcVal;
			Buff[this.BuffLen++] = (byte)(crcVal >> 8);
			
			return PrepAndSendPacket();	
		}

	
		/// <summary>
		/// PrepAndSendPacket resets TxPacketLen itself, so this method does not need to.
		/// </summary>
		public bool SendEraseCommand() {
			this.BuffLen = 0;

			//Clear buf
			Array.Clear(Buff, 0, Buff.Length);

			Buff[this.BuffLen++] = (byte)UpdaterCommands.ERASE_FLASH;
		
			//CRC
			ushort crcVal = CalculateCrc( Buff, 0, this.BuffLen );
			Buff[this.BuffLen++] = (byte)crcVal;
			Buff[this.BuffLen++] = (byte)(crcVal>>8);

			return PrepAndSendPacket();
		}


		/// <summary>
		/// Each packet is the command byte, then the raw decoded bytes of up to ten hex records,
		/// then a CRC. One reply is awaited per packet, and the first failed packet stops
		/// programming.
		/// </summary>
		public bool ProgramFlash() {
			bool	bResult = false;
			ushort	crc;
			string	s = "";
			try {
				ResetHexStream();
				this.currentProgramLine = 0;
				do {
					this.BuffLen	= 0;
					this.TxPacketLen = 0;

					//1 byte command
					Buff[this.BuffLen++] = (byte)UpdaterCommands.PROGRAM_FLASH;
				
					//Send 10 lines of the code at a time
					for( byte j=0; j < MaxLinesInSendGroup; j++ ) {
						//read line
						s = hexFileReader.ReadLine();
						// When the file runs out exactly at a group boundary, the next pass reads
						// null at once and sends a packet holding only the command and its CRC.
						if ( s == null )	break;
						// Capped at one below the line count so the reported percentage stays
						// under 100. For 250 lines the last group reports 100*249/250 = 99.
						if ( this.currentProgramLine < this.hexFileLineCount - 1 ) this.currentProgramLine++;
						// Drops the record's leading character, leaving pairs of hex digits that
						// are each converted to one byte.
						s = s.Substring(1);
						for( int i = 0; i < s.Length/2; i++ ) {
							Buff[this.BuffLen++] = System.Convert.ToByte( s.Substring( i*2, 2 ), 16);
						}
					}
					// Reported once per packet, after its lines are read.
					int percentageProgress = ( 100*this.currentProgramLine )/this.hexFileLineCount;
					if( this.OnProgressPercentage != null) this.OnProgressPercentage( percentageProgress );

					//2 byte crc
					crc				= CalculateCrc( Buff, 0, this.BuffLen);
					Buff[this.BuffLen++]	= (byte)crc;
					Buff[this.BuffLen++]	= (byte)(crc >> 8);

					if ( !PrepAndSendPacket() ) {
						bResult = false;
						return bResult;
					}
				} while( s != null );
				bResult = true;
			} 
			catch (Exception e) {
				this.ErrorMessage = e.Message;
				System.Console.WriteLine("ProgramFlash Error: " + e.Message);
				bResult = false;
			}
			return bResult;
		}
		
		
		/// <summary>
		/// Rebuilds the local image to get the expected CRC, then asks the device for its CRC over
		/// the same start address and length, with all fields sent low byte first.
		/// </summary>
		public bool VerifyProgram()	{
			bool	bRT = false;
			uint	progStart = 0;
			uint	len = 0;
			ushort	hCRC = 0;
			ushort	fCRC = 0;
			// Cleared so that a stale value from an earlier reply cannot match.
			this.fwCRC = 0;

			CalcHexFileAddressesAndCRC( out progStart, out len, out fCRC );
			
			this.BuffLen = 0;
			
			//Clear buf
			Array.Clear(Buff, 0, Buff.Length);
			
			Buff[this.BuffLen++] = (byte)UpdaterCommands.READ_CRC;
			Buff[this.BuffLen++] = (byte)(progStart & 0xFF);
			Buff[this.BuffLen++] = (byte)((progStart >> 8) & 0xFF);
			Buff[this.BuffLen++] = (byte)((progStart >> 16) & 0xFF);
			Buff[this.BuffLen++] = (byte)((progStart >> 24) & 0xFF);
			Buff[this.BuffLen++] = (byte)(len & 0xFF);
			Buff[this.BuffLen++] = (byte)((len >> 8) & 0xFF);
			Buff[this.BuffLen++] = (byte)((len >> 16) & 0xFF);
			Buff[this.BuffLen++] = (byte)((len >> 24) & 0xFF);
			Buff[this.BuffLen++] = (byte)(fCRC & 0xFF);
			Buff[this.BuffLen++] = (byte)((fCRC >> 8) & 0xFF);

			//CRC
			hCRC = CalculateCrc( Buff, 0, this.BuffLen );
			Buff[this.BuffLen++] = (byte)hCRC;
			Buff[this.BuffLen++] = (byte)(hCRC >> 8);

			Console.WriteLine( string.Format( "CRC Check -- Start Address: {0:X}, Length: {1:X}, Virtual CRC: {2:X}", progStart, len, fCRC ) );

			if ( PrepAndSendPacket() ) {
				// For BOOTSTRAP the device is expected to answer 0x0001 instead of the image CRC.
				if( this.Type == UpdaterType.BOOTSTRAP && this.fwCRC == 0x0001 )	bRT = true;
				else if ( this.fwCRC == fCRC )	bRT = true;
				else {
					if( this.Type == UpdaterType.BOOTSTRAP )
						this.ErrorMessage = string.Format( "Bootstrap CRC incorrect: expected {0}, got {1}", 0x0001, this.fwCRC );
					else
						this.ErrorMessage = string.Format( "Firmware CRC incorrect: expected {0:X}, got {1:X}", fCRC, this.fwCRC );
					Console.WriteLine(this.ErrorMessage);
					bRT = false;
				}
			} else {
				this.ErrorMessage = "Unable to obtain firmware CRC from bootloader.";
				Console.WriteLine(this.ErrorMessage);
				bRT = false;
			}

			return bRT;
		}
	

		/// <summary>
		/// Frames Buff into TxPacket. For example, payload 01 AB becomes 01 10 01 AB 04. It then
		/// sends the frame up to five times, until a reply datagram arrives. Any reply counts as
		/// success, and only its command byte and value bytes are read.
		/// </summary>
		private bool PrepAndSendPacket() {
			bool bRT = false;
			Array.Clear(TxPacket, 0, TxPacket.Length);
			TxPacketLen = 0;
			
			TxPacket[TxPacketLen++] = SOH;
			
			for ( int i = 0; i < this.BuffLen; i++ ) {
				// A DLE is put before every payload byte equal to a framing byte, so the receiver
				// can tell data from frame markers.
				if ( Buff[i] == SOH || Buff[i] == EOT || Buff[i] == DLE ) {
					TxPacket[TxPacketLen++] = DLE;
				}
				TxPacket[TxPacketLen++] = Buff[i];
			}
			
			TxPacket[TxPacketLen++] = EOT;
			
			byte nRetries = 0;
			
			while ( nRetries < NumberOfRetries ) {
				try {
					this.BLclient.Send(TxPacket, TxPacketLen);
				} catch (Exception e ) {
					Console.WriteLine("UDP Client Send Packet threw an exception: " + e.Message);
				}
				
				// The restart command gets no reply, so it reports success right after the send
				// attempt, even if that send threw.
				if ( Buff[0] == (byte)UpdaterCommands.START_APPLICATION ) return true;
					
				try {
					BLclient.Client.ReceiveTimeout = udpReceiveTimeout;
					byte[]	receivedData = BLclient.Receive( ref ep );
					
					// returnedResult gets an SOH at index 0, then the reply bytes with each DLE
					// dropped and the byte after it copied as is.
					Array.Clear(returnedResult, 0, returnedResult.Length);
					int i = 0, j = 0;
					returnedResult[i++] = SOH;
					while( j < receivedData.Length && receivedData[j++] == SOH && j < 1000 ) ;
							
					for( ; j < receivedData.Length && i < returnedResult.Length; j++ ) {
						if ( receivedData[j] == DLE )	j++;
						if ( j >= receivedData.Length )	break;
						returnedResult[i++] = receivedData[j];
					}
					
					// Index 1 is read as the command, and values are taken only when more than
					// three bytes were collected.
					byte command = returnedResult[1];
					if ( i > 3 ) {
						if( command == (byte)UpdaterCommands.READ_BL_VERSION) {
							this.BLMajorNumber = returnedResult[2];
							this.BLMinorNumber = returnedResult[3];
						} else if ( command == (byte)UpdaterCommands.READ_CRC) {
							// The low byte comes first: bytes 0x34, 0x12 give 0x1234.
							this.fwCRC	= (ushort)( returnedResult[3] << 8 | returnedResult[2] );
						}
					}
					bRT = true;
					break;
				}	catch (InvalidOperationException e)	{
					Console.WriteLine("UDP Client threw exception: " + e.ToString());
					this.ErrorMessage	= "Socket not connected.";
					this.BLclient.Close();
					this.BLclient	= null;
					state		= UpdaterStates.ERROR;
					// There is no client left to retry with.
					break;
				} catch (SocketException e) {
					Console.WriteLine("UDP Client Receive threw an exception: " + e.SocketErrorCode.ToString() );
					// On a timeout the client is rebuilt through Connect before the next try.
					// Other socket errors retry with the same client.
					if ( e.SocketErrorCode == SocketError.TimedOut ) {
						this.BLclient.Close();
						this.BLclient = null;
						Connect();
					}
				}
				nRetries++;
			}
			return bRT;
		}

		
		/// <summary>
		/// Turns an address into an offset into VirtualFlash. APPLICATION and BOOTLOADER count from
		/// APPLICATION_PROG_MEM_START and BOOTSTRAP from BOOT_SECTOR_PROG_MEM_START, so 0x9D050010
		/// becomes 0x50010 for APPLICATION. Addresses below the base give 0xFFFFFFFF.
		/// </summary>
		private uint PA_TO_VFA( uint adr ) {
			switch( this.Type ) {
			case UpdaterType.APPLICATION:	if ( adr >= APPLICATION_PROG_MEM_START ) return adr - APPLICATION_PROG_MEM_START; else return 0xFFFFFFFF;
			case UpdaterType.BOOTLOADER:	if ( adr >= APPLICATION_PROG_MEM_START ) return adr - APPLICATION_PROG_MEM_START; else return 0xFFFFFFFF;
			case UpdaterType.BOOTSTRAP:	if ( adr >= BOOT_SECTOR_PROG_MEM_START ) return adr - BOOT_SECTOR_PROG_MEM_START; else return 0xFFFFFFFF;
			}
			return 0xFFFFFFFF;
		}
	
	
		/// <summary>
		/// Sets the top bit: 0x1D000010 becomes 0x9D000010.
		/// </summary>
		private uint PA_TO_KVA0( uint adr ) {
			return adr | 0x80000000;
		}

		
		/// <summary>
		/// First pass over the file, which finds the lowest and highest address touched by any data
		/// record, with both compared after PA_TO_KVA0.
		/// </summary>
		private void GetHexFileAddressRange( out uint StartAddress, out uint EndAddress ) {
			T_HEX_RECORD	rec = new T_HEX_RECORD();
			string	s;
			ResetHexStream();

			rec.MaxAddress	= 0;
			rec.MinAddress	= 0xFFFFFFFF;

			while ( (s = this.hexFileReader.ReadLine()) != null ) {
				BuffLen		= 0;
				s			= s.Substring(1);
				for( int i = 0; i < s.Length/2; i++ ) {
					Buff[BuffLen++]	= System.Convert.ToByte( s.Substring( i*2, 2 ), 16);
				}
				// Decoded record layout: byte 0 is the data length, bytes 1 and 2 are the 16-bit
				// address, byte 3 is the type, and the data starts at byte 4.
				rec.RecDataLen	= Buff[0];
				rec.RecType	= (HEX_REC_TYPE) Buff[3];
				Array.Copy( Buff, 4, rec.Data, 0, Buff[0] );
		
				switch( rec.RecType ) {
				case HEX_REC_TYPE.DATA_RECORD: {
					// A data record's 16-bit offset is added to the current extended address.
					// After a linear record with data 1D 00, offset 0x0010 gives 0x1D000010, which
					// becomes 0x9D000010.
					rec.Address = ( ( ( (uint) Buff[1]) << 8 & 0xFF00) | (uint) Buff[2] & 0x00FF) & 0xFFFF;
					rec.Address = rec.Address + rec.ExtLinAddress + rec.ExtSegAddress;
					uint kVA0_Address = PA_TO_KVA0( rec.Address );
					if (rec.MaxAddress < kVA0_Address + rec.RecDataLen) {
						rec.MaxAddress = kVA0_Address + rec.RecDataLen;
					}
					if (rec.MinAddress > kVA0_Address) {
						rec.MinAddress = kVA0_Address;
					}
					break;
				}
			
				case HEX_REC_TYPE.EXT_SEG_ADRS_RECORD: {
					// A segment value is shifted left by four: data 12 34 gives 0x12340. Setting
					// one kind of extended address clears the other.
					rec.ExtSegAddress = ((uint)rec.Data[0]        <<12) & 0x000FF000 | ((uint)rec.Data[1]<<4) & 0x00000FF0;
					rec.ExtLinAddress = 0;
					break;
				}
			
				case HEX_REC_TYPE.EXT_LIN_ADRS_RECORD: {
					// Data 1D 00 gives 0x1D000000, the upper 16 bits of later data addresses.
					rec.ExtLinAddress = ((uint)rec.Data[0]<<24) & 0xFF000000 | ((uint)rec.Data[1]<<16) & 0x00FF0000;
					rec.ExtSegAddress = 0;
					break;
				}
			
				// End-of-file and any other record type clear both extended addresses.
				default: {
					rec.ExtSegAddress = 0;
					rec.ExtLinAddress = 0;
					break;
				}
				}
			}
			// The start is rounded down to a multiple of 4: 0x9D000013 becomes 0x9D000010.
			StartAddress	= rec.MinAddress - rec.MinAddress % 4;
			EndAddress		= rec.MaxAddress + rec.MaxAddress % 4;
		}
			

		
		//Reads firmware.hex, stores it into a virtual image buffer, and calculates length, max and min address.  As a by-product, it calculates the CRC of the image.
		private bool CalcHexFileAddressesAndCRC( out uint StartAddress, out uint ProgLen, out ushort CRC ) {
			T_HEX_RECORD		rec = new T_HEX_RECORD();
			uint		progStart, virtualFlashOffset;
			string		s;

			uint maxAddress;

			// The first pass gives only the start address, which must exactly match the base
			// required for the updater type before the image is built.
			GetHexFileAddressRange( out StartAddress, out maxAddress );
			ProgLen = maxAddress - StartAddress;
			CRC		= 0;

			switch ( Type ) {
			case UpdaterType.APPLICATION:
				if (StartAddress != 0x9D050000)	return false;
				break;
			case UpdaterType.BOOTLOADER:
				if (StartAddress != APPLICATION_PROG_MEM_START)	return false;
				break;
			case UpdaterType.BOOTSTRAP:
				if (StartAddress != BOOT_SECTOR_PROG_MEM_START)	return false;
				break;
			default:
				return false;
			}

			// 0xFF marks bytes no record has written, and it is also what the CRC sees for gaps
			// between records.
			for( int i = 0; i < VirtualFlash.Length; i++ ) VirtualFlash[i] = 0xFF;

			ResetHexStream();
			
			rec.MaxAddress	= 0;
			rec.MinAddress	= 0xFFFFFFFF;
			
			while ( (s = this.hexFileReader.ReadLine()) != null ) {
				BuffLen		= 0;
				s			= s.Substring(1);
				for( int i = 0; i < s.Length/2; i++ ) {
					Buff[BuffLen++]	= System.Convert.ToByte( s.Substring( i*2, 2 ), 16);
				}
				rec.RecDataLen	= Buff[0];
				rec.RecType		= (HEX_REC_TYPE) Buff[3];
				Array.Copy( Buff, 4, rec.Data, 0, Buff[0] );
		
				switch( rec.RecType ) {
				case HEX_REC_TYPE.DATA_RECORD: {
					rec.Address = ( ( ( (uint) Buff[1]) << 8 & 0xFF00) | (uint) Buff[2] & 0x00FF) & 0xFFFF;
					rec.Address = rec.Address + rec.ExtLinAddress + rec.ExtSegAddress;
					uint kVA0_Address = PA_TO_KVA0( rec.Address );
					// For types other than BOOTSTRAP, records at or above the boot sector address
					// are left out of the image and out of the range.
					if ( (Type != UpdaterType.BOOTSTRAP &&  kVA0_Address < BOOT_SECTOR_PROG_MEM_START) || Type == UpdaterType.BOOTSTRAP ) {
						if (rec.MaxAddress < kVA0_Address + rec.RecDataLen) rec.MaxAddress = kVA0_Address + rec.RecDataLen;
						if (rec.MinAddress > kVA0_Address) rec.MinAddress = kVA0_Address;
						virtualFlashOffset = PA_TO_VFA( kVA0_Address );
						// A byte is written only while it still holds 0xFF, so when records
						// overlap, the first one to write a byte other than 0xFF keeps it.
						for( int i = 0; i < rec.RecDataLen; i++ )
							if ( VirtualFlash[virtualFlashOffset+i] == 0xFF ) VirtualFlash[virtualFlashOffset+i] = rec.Data[i];
					}
					break;
				}
				
				case HEX_REC_TYPE.EXT_SEG_ADRS_RECORD: {
					rec.ExtSegAddress = ((uint) rec.Data[0] << 12) & 0x000FF000 | ((uint)rec.Data[1] << 4) & 0x00000FF0;
					rec.ExtLinAddress = 0;
					break;
				}
				
				case HEX_REC_TYPE.EXT_LIN_ADRS_RECORD: {
					rec.ExtLinAddress = ((uint)rec.Data[0] << 24 ) & 0xFF000000 | ((uint)rec.Data[1] << 16) & 0x00FF0000 ;
					rec.ExtSegAddress = 0;
					break;
				}
				
				default: {
					rec.ExtSegAddress = 0;
					rec.ExtLinAddress = 0;
					break;
				}
				}
			}
			// Start and length are taken again from the records that were kept, so they can differ
			// from the first pass.
			rec.MinAddress	-= rec.MinAddress % 4;
			rec.MaxAddress += rec.MaxAddress % 4;
			StartAddress = rec.MinAddress;
			ProgLen = rec.MaxAddress - rec.MinAddress;
			Console.WriteLine( string.Format( "Program Info -- Start Address: {0:X}, End Address: {1:X}, Length: {2:X}", rec.MinAddress, rec.MaxAddress, ProgLen ) );

			switch( this.Type ) {
			case UpdaterType.APPLICATION:
				// APPLICATION images must have exactly one length, chosen by bReaderIsEnterprise.
				// BOOTLOADER and BOOTSTRAP only have upper limits.
				if ( bReaderIsEnterprise && ProgLen != 0x1A8000 )	return false;
				if ( !bReaderIsEnterprise && ProgLen != 0x0A8000 )	return false;
				break;
			case UpdaterType.BOOTLOADER: if( ProgLen >= 0x050000 ) return false; break;
			case UpdaterType.BOOTSTRAP: if( ProgLen >  0x014000 ) return false; break;
			default: return false;
			}

			progStart	= PA_TO_VFA( rec.MinAddress );
			// The CRC runs over ProgLen image bytes from the start offset, so gaps count as 0xFF.
			CRC = CalculateCrc( VirtualFlash, progStart, ProgLen );
			return true;
		}
		

		/// <summary>
		/// Processes each byte as two 4-bit steps, high nibble first. Each step combines the nibble
		/// with the top four bits of the running value through the 16-entry table. The value starts
		/// at 0, so a zero length returns 0.
		/// </summary>
		private static ushort CalculateCrc( byte[] data, uint startLoc, uint len) {	
			ushort t;
			ushort crc = 0;
			
			ushort[]  XModemCRCLookupTable = { 0x0000, 0x1021, 0x2042, 0x3063, 0x4084, 0x50A5, 0x60C6, 0x70E7,
				0x8108, 0x9129, 0xA14A, 0xB16B, 0xC18C, 0xD1AD, 0xE1CE, 0xF1EF,};
			
			uint j = startLoc;
			while(len-- != 0) {
				// data[j] >> 4 gives the high nibble. The following step uses the whole byte, but
				// only its low four bits survive the & 0x000F on the index.
				t = (ushort)((crc >> 12) ^ (data[j] >> 4));
				crc = (ushort)(XModemCRCLookupTable[t & 0x000F] ^ (crc << 4));
				
				t = (ushort)((crc >> 12) ^ (data[j]     ));
				crc = (ushort)(XModemCRCLookupTable[t & 0x000F] ^ (crc << 4));
				j++;
			}
			return (ushort)(crc & 0xFFFF);
		}
		
	} // EndClass
} // EndNamespace
