namespace rfid_console
{
	/// <summary>
	/// A plug-in form loaded from SimpleTagReadPlugin.dll; AddToInterface moves its page into the console.
	/// </summary>
	public interface FormPlugin
	{
		void AddToInterface();
	}
}
