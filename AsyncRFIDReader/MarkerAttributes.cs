using System;

namespace AsyncRFIDReader {
	/// <summary>
	/// Marker attribute with no members; it changes no behavior by itself.
	/// </summary>
	public class Helper : Attribute {
		public Helper() : base() { }
	}
	// marks a method that only changes the user interface
	public class UI_Only : Attribute { }

	public class FunctionGroup : Attribute {
		public string GroupName = "";
		public FunctionGroup(string groupName) => GroupName = groupName;
	}

}
