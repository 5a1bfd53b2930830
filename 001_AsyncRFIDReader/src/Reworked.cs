using System;

namespace AsyncRFIDReader {
	/// <summary>
	/// Marker attribute with no members; it changes no behavior by itself.
	/// </summary>
	public class Reworked : Attribute {
		public Reworked() : base() { }
	}
	public class Helper : Attribute {
		public Helper() : base() { }
	}

	public class FunctionGroup : Attribute {
		public string GroupName = "";
		public FunctionGroup(string groupName) => GroupName = groupName;
	}

}
