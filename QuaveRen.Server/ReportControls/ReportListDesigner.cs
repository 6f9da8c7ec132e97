/*
 * Design-time support for the ReportList control. Initialize offers once to set up a default
 * report service endpoint when the control has no ReportServicePath, and records the chosen path
 * on both the control and its markup tag. GetDesignTimeHtml draws a bordered empty panel the size
 * of the control as its design-surface placeholder.
 */
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.ReportControls.Resources;
using QuaveRen.Server.ReportControls.Servicing;

namespace QuaveRen.Server.ReportControls
{
	internal sealed class ReportListDesigner : ControlDesignerBase
	{
		private const string ReportServicePathDefault = "ReportService.svc";
		private readonly string _messageBoxCaption = SR.ReportList_MessageBoxCaption;
		private readonly string _addDefaultProxyProposal = SR.ReportList_AddDefaultProxyProposal;

		public override void Initialize(IComponent component)
		{
			base.Initialize(component);

			// A path that is already set, even one naming a different service, skips the prompt
			// entirely.
			if (!string.IsNullOrEmpty(((ReportList)component).ReportServicePath))
			{
				return;
			}

			if (System.Windows.Forms.DialogResult.Yes ==
				System.Windows.Forms.MessageBox.Show(_addDefaultProxyProposal, _messageBoxCaption,
					System.Windows.Forms.MessageBoxButtons.YesNo))
			{
				// The path is only written when the base-class helper reports success; otherwise
				// the control keeps an empty path.
				if (CreateServiceProxyFile(ReportServicePathDefault,
					typeof(ReportServiceProxy), typeof(ReportServiceHostFactory)))
				{
					((ReportList)component).ReportServicePath = ReportServicePathDefault;
					Tag.SetAttribute("ReportServicePath", ReportServicePathDefault);
				}
				// Runs whenever the user answered Yes, even if proxy creation failed.
				Tag.SetDirty(true);
			}
		}

		public override string GetDesignTimeHtml()
		{
			StringBuilder output = new StringBuilder();
			using (StringWriter textWriter = new StringWriter(output, System.Globalization.CultureInfo.InvariantCulture))
			{
				using (HtmlTextWriter writer = new HtmlTextWriter(textWriter))
				{
					ReportList ctl = (ReportList)ViewControl;
					Panel root = new Panel
					{
						Width = ctl.Width, Height = ctl.Height, BorderStyle = BorderStyle.Solid,
						BorderWidth = 1
					};
					// A control with no height would render a zero-height box; 50 is taken as
					// pixels.
					if (root.Height.IsEmpty)
					{
						root.Height = new Unit(50);
					}
					root.RenderControl(writer);
				}
			}
			return output.ToString();
		}
	}
}
