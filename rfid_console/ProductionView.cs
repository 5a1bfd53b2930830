/*
 * Production view: Open adds the production, temperature notification, PoE, FEC, lock data banks
 * and kill tag pages, the application update and updates pages, and the custom region button, on
 * top of what the certification view sets up. It also sets the form's developerView flag. The
 * temperature and RSSI controls are shown only when activate is true. Close takes down its own
 * pages and controls, then hands over to the certification view to drop its tab.
 */
using System;
using System.Windows.Forms;

namespace rfid_console
{
	/// <summary>
	/// Hides and sets visibility on the Production View in the JalraLia App.
	/// </summary>
	public class ProductionView : CertificationView
	{
		public ProductionView(JalraLia theForm) : base(theForm)
		{
		}
		
		public override void Open(bool activate=true)
		{
            // This runs the certification Open without activation, which in turn runs the standard
            // Open with false, so only the select-mode fields are refreshed and the certification
            // tab is added without being selected.
            base.Open(false);
			jalraLiaForm.tabctlTopLevel.TabPages.Add(jalraLiaForm.tpgProduction);
			jalraLiaForm.tabctlRfidSetup.TabPages.Add(jalraLiaForm.tpgTempNotification);
			jalraLiaForm.tabctlConfigurationPages.TabPages.Add(jalraLiaForm.tpgPoE);
			jalraLiaForm.tabctlCommissioning.TabPages.Add(jalraLiaForm.tpgFEC);
			jalraLiaForm.tabctlCommissioning.TabPages.Add(jalraLiaForm.tpgLockDataBanks);
			jalraLiaForm.tabctlCommissioning.TabPages.Add(jalraLiaForm.tpgKillTag);
			jalraLiaForm.btnProgramCustomRegion.Visible = true;
			if(!jalraLiaForm.tabUpdateOptions.TabPages.Contains(jalraLiaForm.tabUpdateApplication))
				jalraLiaForm.tabUpdateOptions.TabPages.Add(jalraLiaForm.tabUpdateApplication);
			jalraLiaForm.developerView = true;
			if (!jalraLiaForm.tabctlConfigurationPages.TabPages.Contains(jalraLiaForm.tpgUpdates))
			{
				// The updates page goes directly after the new updates page; if that page is
				// absent, IndexOf gives -1 and the page lands at index 0.
				int i = jalraLiaForm.tabctlConfigurationPages.TabPages.IndexOf(jalraLiaForm.tpgUpdatesNew) + 1;
				jalraLiaForm.tabctlConfigurationPages.TabPages.Insert(i, jalraLiaForm.tpgUpdates);
			}
			
			// Close hides these controls whether or not they were shown here.
			if (activate)
			{
				jalraLiaForm.mniProductionView.Checked = true;
				jalraLiaForm.btnCheckTemperature.Visible = true;
				jalraLiaForm.lblReadTagTemp.Visible = true;
				jalraLiaForm.lblModTempReadPage.Visible = true;
				jalraLiaForm.lblTempProtect.Visible = true;
				jalraLiaForm.txtTempProtect.Visible = true;
				jalraLiaForm.lblLblModuleTemp.Visible = true;
				jalraLiaForm.lblModuleTemp.Visible = true;
				jalraLiaForm.lblEnvRSSI.Visible = true;
				jalraLiaForm.txtEnvRSSI.Visible = true;
			}
		}
		
		public override void Close()
		{
			jalraLiaForm.mniProductionView.Checked = false;
			jalraLiaForm.tabctlTopLevel.TabPages.Remove(jalraLiaForm.tpgProduction);
			jalraLiaForm.tabctlConfigurationPages.TabPages.Remove(jalraLiaForm.tpgUpdates);
			jalraLiaForm.tabctlRfidSetup.TabPages.Remove(jalraLiaForm.tpgTempNotification);
			jalraLiaForm.tabctlConfigurationPages.TabPages.Remove(jalraLiaForm.tpgPoE);
			jalraLiaForm.tabctlCommissioning.TabPages.Remove(jalraLiaForm.tpgFEC);
			jalraLiaForm.tabctlCommissioning.TabPages.Remove(jalraLiaForm.tpgLockDataBanks);
			jalraLiaForm.tabctlCommissioning.TabPages.Remove(jalraLiaForm.tpgKillTag);
			jalraLiaForm.btnProgramCustomRegion.Visible = false;
			jalraLiaForm.btnCheckTemperature.Visible = false;
			jalraLiaForm.lblReadTagTemp.Visible = false;
			jalraLiaForm.lblModTempReadPage.Visible = false;
			jalraLiaForm.lblTempProtect.Visible = false;
			jalraLiaForm.txtTempProtect.Visible = false;
			jalraLiaForm.lblLblModuleTemp.Visible = false;
			jalraLiaForm.lblModuleTemp.Visible = false;
			jalraLiaForm.lblEnvRSSI.Visible = false;
			jalraLiaForm.txtEnvRSSI.Visible = false;
            // Called last so the certification view's Close unticks its menu item and removes the
            // certification tab after this view's pages are gone.
            base.Close();
		}
	}
}
