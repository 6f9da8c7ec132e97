/*
 * Fills one license row's named child controls from a LicenseContract: icon, product name, product
 * key, status and a remove link. DataBind takes the contract from the binding container. The
 * controls are filled in CreateChildControls, but only once List is set, and filled again in
 * OnPreRender so later changes to License or List still reach the output. The remove link shows
 * the list's confirmation dialog in script and, once confirmed, posts back to the List control
 * with a "command$name" argument.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls
{
	[ToolboxItem(false)]
	public sealed class LicenseView : Control
	{
		#region Properties

		public LicenseList List { get; set; }

		internal LicenseContract License { get; set; }

		#endregion

		#region Public Methods

		/// <summary>
		/// Binds a data source to the server control.
		/// </summary>
		public override void DataBind()
		{
			// GetDataItem returns the binding container's current data item, such as a repeater
			// item's row. The cast throws if that item is not a LicenseContract.
			License = (LicenseContract)DataBinder.GetDataItem(BindingContainer);
		}

		#endregion

		#region Protected Methods

		protected override void CreateChildControls()
		{
			if (List == null)
				return; // Child controls are initialized in outer webcontrol
			UpdateControls();
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			UpdateControls();
		}

		#endregion

		#region Private Methods

		private void UpdateControls()
		{
			var icon = FindControl("_licenseIcon") as Image;
			if (icon != null && List != null)
				icon.ImageUrl = List.LicenseIconUrl;

			// The lambdas read License only when a text control with that id exists.
			SetText("_licenseProductName",	() => License.ProductName);
			SetText("_licenseProductKey",	() => License.ProductKey);
			SetText("_licenseStatus",		() => License.Status);

			var removeAction = FindControl("_licenseAction") as HyperLink;
			if (removeAction != null && List != null)
			{
				removeAction.Text = SR.LicenseView_Remove;
				// Doubled braces emit literal braces for the JavaScript callback. JsEscape keeps
				// quotes in the product name from ending the quoted script argument early.
				removeAction.NavigateUrl = string.Format(
					"javascript:{0}.show('{1}', '{2}', '{3}', function() {{ {4} }});",
					List.ConfirmationDialog.InstanceName,
					SR.ConfirmationDialog_DeleteAction,
					SR.ConfirmationDialog_LicenseEntityType,
					License.ProductName.JsEscape(),
					GetCommandUrl("Remove"));
			}
		}

		private void SetText(string id, Func<string> get)
		{
			var control = FindControl(id) as ITextControl;
			if (control != null)
			    control.Text = get();
		}

		private string GetCommandUrl(string command)
		{
			ClientScriptManager cm = Page.ClientScript;
			// The postback targets List, not this row. For example, command "Remove" and license
			// name "abc" give the argument "Remove$abc".
			return cm.GetPostBackClientHyperlink(List, string.Join("$", command, License.Name));
		}

		#endregion
	}
}
