namespace rfid_console
{
	/// <summary>
	/// An RF mode: the reader's mode number and the name shown in cbxLinkParameters.
	/// </summary>
	public class ModeMap
	{
		public byte modeNumber;
		public string modeName;
		public ModeMap(byte modeNumber, string modeName) { this.modeNumber = modeNumber; this.modeName = modeName; }
	}

	/// <summary>
	/// The mean RSSI and the read count of one tag.
	/// </summary>
	public class TagDataCache
	{
		public double rssi;
		public int count = 1;
		public TagDataCache(double rssi) { this.rssi = rssi; }
		public void Update(double rssi) { this.rssi = (this.rssi * count + rssi) / ++count; }
	}

	/// <summary>
	/// A tag of the commissioning inventory, shown in lstTagInventory by its EPC.
	/// </summary>
	public class CommissioningInventoryItem
	{
		private string epc;
		public CommissioningInventoryItem(string epc) { this.epc = epc; }
		public override string ToString() => epc;
	}

	public static class LogFile { }

	public enum RC { SUCCESS = 0 }
}
