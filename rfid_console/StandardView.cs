/*
 * Default view: activating it removes the certification, production and other extra pages that the
 * richer views add, hides two console setup pages and ticks its menu item. The subclasses call
 * Open(false), which skips all of that and only refreshes the select-mode fields.
 */
using System.Windows.Forms;

namespace rfid_console
{
	/// <summary>
	/// Hides and sets visibility on Standard View which is the default setting.
	/// </summary>
	public class StandardView : View
	{
		public StandardView(JalraLia theForm) : base(theForm)
		{
		}
		
		public override void Open(bool activate=true)
		{
			// Only a direct activation strips the pages; when a subclass calls with false, the
			// pages it is about to add are left alone.
			if (activate)
			{
				jalraLiaForm.tabConsoleSetup.TabPages.Remove(jalraLiaForm.tbpSaveToDb);
				jalraLiaForm.tabConsoleSetup.TabPages.Remove(jalraLiaForm.tbpEPIC);
				jalraLiaForm.developerView = true;
				jalraLiaForm.tabctlTopLevel.TabPages.Remove(jalraLiaForm.tpgCertification);
				jalraLiaForm.tabctlTopLevel.TabPages.Remove(jalraLiaForm.tpgProduction);
				jalraLiaForm.tabctlRfidSetup.TabPages.Remove(jalraLiaForm.tpgTempNotification);
				jalraLiaForm.tabctlConfigurationPages.TabPages.Remove(jalraLiaForm.tpgPoE);
				jalraLiaForm.tabctlCommissioning.TabPages.Remove(jalraLiaForm.tpgFEC);
				jalraLiaForm.tabctlCommissioning.TabPages.Remove(jalraLiaForm.tpgLockDataBanks);
				jalraLiaForm.tabctlCommissioning.TabPages.Remove(jalraLiaForm.tpgKillTag);
				jalraLiaForm.mniStandardView.Checked = true;
				jalraLiaForm.tabctlConfigurationPages.TabPages.Remove(jalraLiaForm.tpgUpdates);
			}
			// Runs whether or not activate is set, so every view's Open refreshes these fields.
			SetExtraSelectModeVisibility();
		}
		
		public override void Close()
		{
			jalraLiaForm.mniStandardView.Checked = false;
		}
	}
}
