using RFID.Reader;
using RFID.Notifications;

namespace rfid_console
{
	/// <summary>
	/// A reader's heartbeat properties as kept in the Tag of its lstSensors row.
	/// </summary>
	public class JalraLiaProperties : HeartbeatProperties
	{
		public int previousHeartbeatCount = -1;	// -1: not yet sampled by the timed-out readers check
		public byte[] antennaSequence = new byte[18];

		/// <summary>
		/// The model after "Model " in ReaderType ("JalraLia Enterprise, Model SE24370" gives "SE24370"), else "".
		/// </summary>
		public string GetModelName()
		{
			string readerType = FindItem("ReaderType");
			int index = readerType.IndexOf("Model ");
			return index < 0 ? "" : readerType.Substring(index + "Model ".Length).Trim();
		}

		/// <summary>
		/// The module type from the first letter of ReaderVersion, as SetupCommunications sets it.
		/// </summary>
		public MODULE_TYPE GetModuleType()
		{
			string version = FindItem("ReaderVersion");
			if (version.StartsWith("A")) return MODULE_TYPE.ELECTRON;
			if (version.StartsWith("B")) return MODULE_TYPE.FUSION;
			if (version.StartsWith("C")) return MODULE_TYPE.ENTERPRISE;
			return MODULE_TYPE.NONE;
		}
	}
}
