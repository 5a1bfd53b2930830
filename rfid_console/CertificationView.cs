/*
 * Certification view: Open runs the standard view's setup without activation and adds the
 * certification tab; with activate it also ticks the menu item and selects the tab. Close unticks
 * the item and removes the tab.
 */
using System.Windows.Forms;

namespace rfid_console
{
	/// <summary>
	/// Hides and sets visibility on the CertificationView in the JalraLia Application.
	/// </summary>
	public class CertificationView : StandardView
	{
		public CertificationView(JalraLia theForm) : base(theForm)
		{
		}
		public override void Open(bool activate=true)
		{
			base.Open(false); 
			// With seven pages the tab is inserted at index 5, the sixth position; with five or
			// fewer it is appended at the end.
			if (jalraLiaForm.tabctlTopLevel.TabPages.Count > 5)
				jalraLiaForm.tabctlTopLevel.TabPages.Insert(5, jalraLiaForm.tpgCertification);
			else
				jalraLiaForm.tabctlTopLevel.TabPages.Add(jalraLiaForm.tpgCertification);
			if (activate)
			{
				jalraLiaForm.mniCertificationView.Checked = true;
				jalraLiaForm.tabctlTopLevel.SelectedTab = jalraLiaForm.tpgCertification;
			}
		}
		public override void Close()
		{
			jalraLiaForm.mniCertificationView.Checked = false;
			jalraLiaForm.tabctlTopLevel.TabPages.Remove(jalraLiaForm.tpgCertification);
		}
	}
}
