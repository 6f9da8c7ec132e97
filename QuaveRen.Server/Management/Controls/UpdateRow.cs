using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Resources = QuaveRen.Server.Management.Resources;

// ReSharper disable once CheckNamespace
namespace QuaveRen.Server.Management.Controls
{
	/// <summary>
	/// On the initial page render the panel's wrapper is written as a table row, so it can sit
	/// inside a table.
	/// </summary>
	public class UpdateRow : UpdatePanel
	{
		private bool _rendered;

		protected override void RenderChildren(HtmlTextWriter writer)
		{
			// Children of this instance are written at most once in a partial render. _rendered is
			// set after either path.
			if (IsInPartialRendering)
			{
				// Partial rendering is (as opposed to the initial rendering of the whole web-page) is considered as a stable document state.
				// So, dynamic editor element ids should start with 1 again.
				// import_HorizontalTables1 ... import_HorizontalTables3 - all these elements would not normally be in the DOM at the situation;
				// the only element at the moment would be import_HorizontalTables0
				if (_rendered) return;
				base.RenderChildren(writer);
			}
			else
			{
				// In the initial rendering the panel's own tag is rendered as a table row.
                base.RenderChildren(new UpdatePanelTagReplaceWriter(writer));
			}

			_rendered = true;
		}

		#region Nested type: UpdatePanelTagReplaceWriter

		private class UpdatePanelTagReplaceWriter : HtmlTextWriter
		{
			private bool _tagReplaced;

			public UpdatePanelTagReplaceWriter(System.IO.TextWriter writer) : base(writer) { }

			public override void RenderBeginTag(HtmlTextWriterTag tagKey)
			{
				// Only the first div or span, the panel's own wrapper, becomes a tr. Nested
				// elements keep their tags.
				if (!_tagReplaced && (tagKey == HtmlTextWriterTag.Div || tagKey == HtmlTextWriterTag.Span))
				{
					tagKey = HtmlTextWriterTag.Tr;
					_tagReplaced = true;
				}

				base.RenderBeginTag(tagKey);
			}
		}
		#endregion
	}
}
