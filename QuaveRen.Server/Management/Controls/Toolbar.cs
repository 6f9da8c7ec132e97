using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Web;
using System.Web.UI;
using QuaveRen.Server.Management.Controls.CallbackContract;

namespace QuaveRen.Server.Management.Controls
{
	/// <summary>
	/// Represents a pane with the control buttons.
	/// </summary>
	[ToolboxItem(false)]
	public sealed class Toolbar : CallbackableControl
	{
		#region Fields (1)

		readonly List<ToolbarButton> _buttons = new List<ToolbarButton>();

		#endregion Fields

		static Toolbar()
		{
			// Values holds objects, so these types must be registered before a refresh result is
			// serialized.
			CallbackResult.RegisterKnownType<ToolbarButtonData>();
			CallbackResult.RegisterKnownType<ToolbarData>();
		}
		
		#region Properties (5)

		/// <summary>
		/// Reference to a client-side resource, containing a client class that must be instantiated on the client.
		/// </summary>
		protected override string ResourceScript
		{
			get { return "QuaveRen.Server.Management.Resources.Scripts.Toolbar.js"; }
		}
		/// <summary>
		/// Set collection of toolbar buttons.
		/// </summary>
		public List<ToolbarButton> Buttons
		{
			get { return _buttons; }
		}
		/// <summary>
		/// Gets or sets toolbar title.
		/// </summary>
		public string ToolbarText { get; set; }
		/// <summary>
		/// Gets or sets custom data that will be returning to client on refresh command. 
		/// </summary>
		public object Data { get; set; }
		/// <summary>
		/// Returns the HtmlTextWriterTag value that corresponds to this Web server control. 
		/// Gets a value that represents the DIV HTML element.
		/// </summary>
		protected override HtmlTextWriterTag TagKey
		{
			get
			{
				return HtmlTextWriterTag.Div;
			}
		}

		#endregion Properties

		#region Events (1)

		/// <summary>
		/// Represents the method that will handle the RefreshRequested event. 
		/// Use this method to specify new toolbar data.
		/// </summary>
		public event EventHandler RefreshRequested;

		#endregion Events

		#region Methods (4)

		// Protected Methods (2) 

		/// <summary>
		/// Renders form of the toolbar.
		/// </summary>
		protected override void RenderContents(HtmlTextWriter writer)
		{
			base.RenderContents(writer);
			var buffer = new StringBuilder();
			// One row with four cells in order: left edge, buttons, title and right edge.
			buffer.AppendFormat("<table cellspacing='0' cellpadding='0' class='{0}'><tr>", Css.Toolbar);
			buffer.AppendFormat("<td class='{0}'></td>", Css.ToolbarLeftPart);
			buffer.AppendFormat("<td class='{0} {1}'>", Css.Toolbar, Css.Buttons);
			// The writer appends to the same buffer, so button markup lands inside the open
			// buttons cell.
			using (var textWriter = new StringWriter(buffer))
			using (var htmlWriter = new HtmlWriter(textWriter))
			{
				foreach (var button in Buttons)
				{
					// The cid attribute marks elements for the client script; the title cell uses
					// cid 'title'.
					button.Attributes["cid"] = "button";
					button.RenderControl(htmlWriter);
				}
			}
			buffer.Append("</td>");
			buffer.AppendFormat("<td class='{0} {1}' cid='{2}'>{3}</td>", Css.Toolbar,
				Css.Title, "title", ToolbarText);
			buffer.AppendFormat("<td class='{0}'></td>", Css.ToolbarRightPart);
			buffer.Append("</tr></table>");
			writer.Write(buffer.ToString());
		}

		internal override SuccessCallbackData DoCallbackAction(CallbackRequest request)
		{
			var commandName = request.CommandName;
			if (commandName == Command.Refresh)
			{
				var target = GetRequestArgument(request, Command.ArgName.Target);
				return new SuccessCallbackData
				{
					Values = { { Command.ArgName.Data, ProcessRefreshCmd(target) } }
				};
			}
			// Only the refresh command is handled here.
			throw new NotSupportedException();
		}
		ToolbarData ProcessRefreshCmd(string target)
		{
			// Raised before the snapshot, so handlers can change ToolbarText, Data, Buttons or
			// button Enabled flags and the reply reflects it.
			if (RefreshRequested != null) RefreshRequested(this, EventArgs.Empty);
			var data = new ToolbarData();
			var buttons = new List<ToolbarButtonData>();
			Action setTitleInData = () => data.Title = ToolbarText;
			Action<ToolbarButton> addButtonInfo =
				button => buttons.Add(new ToolbarButtonData { Enabled = button.Enabled, Id = button.ID });
			switch (target)
			{
				case Command.ArgValue.All:
					setTitleInData();
					_buttons.ForEach(addButtonInfo);
					break;
				case Command.ArgValue.Buttons:
					_buttons.ForEach(addButtonInfo);
					break;
				case Command.ArgValue.Title:
					setTitleInData();
					break;
				// An unknown or null target throws.
				default:
					throw new NotSupportedException();
			}
			// For the title target this is an empty array, not null, and Title stays null for the
			// buttons target.
			data.Buttons = buttons.ToArray();
			// Data is returned for every target.
			data.Data = Data;
			return data;
		}

		#endregion Methods

		#region Nested classes (5)

		[DataContract]
		internal class ToolbarButtonData
		{
			[DataMember]
			public string Id { get; set; }
			[DataMember]
			public bool Enabled { get; set; }
		}

		[DataContract]
		internal class ToolbarData
		{
			[DataMember]
			public string Title { get; set; }
			[DataMember]
			public object Data { get; set; }
			[DataMember]
			public ToolbarButtonData[] Buttons { get; set; }
		}

		class HtmlWriter : HtmlTextWriter
		{
			public HtmlWriter(TextWriter writer) : base(writer)
			{
			}

			#region Overrides of HtmlTextWriter
			/// <summary>
			/// Returning false drops inline style attributes from button markup, so buttons are
			/// styled only by CSS classes.
			/// </summary>
			protected override bool OnStyleAttributeRender(string name, string value, HtmlTextWriterStyle key)
			{
				return false;
			}
			#endregion
		}

		static class Command
		{
			#region Fields (1)

			public const string Refresh = "refresh";

			#endregion Fields

			public static class ArgName
			{
				#region Fields (2)

				public const string Target = "target";
				public const string Data = "data"; 

				#endregion Fields
			}

			public static class ArgValue
			{
				#region Fields (3)

				public const string All = "all";
				public const string Buttons = "buttons";
				public const string Title = "title";

				#endregion Fields
			}
		}

		static class Css
		{
			#region Fields (5)

			public const string Toolbar = "sm-toolbar";
			public const string ToolbarLeftPart = "sm-toolbar-left";
			public const string ToolbarRightPart = "sm-toolbar-right";
			public const string Buttons = "sm-toolbar-buttons";
			public const string Title = "sm-toolbar-title";

			#endregion Fields
		}

		#endregion Nested classes
	}
}
