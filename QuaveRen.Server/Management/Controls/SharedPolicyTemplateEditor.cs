/*
 * Edits one shared policy template as a name box and a JSON text box. On the first load, OnLoad
 * finds the template named by the Id query value and fills both boxes with its name and serialized
 * data, or with an empty name and a default daily schedule when there is no Id or no match. On
 * postback the boxes keep their posted text, and the Save button's handler checks the name, parses
 * the JSON, and either inserts a new template or updates the found one before redirecting to
 * ListUrl. A check that fails shows its message in the error label and leaves the page where it
 * is.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.UI.WebControls;
using Newtonsoft.Json;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Management.Data;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Serialization;
using QuaveRen.Server.Storage;
using TeslaDb.Common;
using CachePolicy = QuaveRen.Server.Storage.CachePolicy;

namespace QuaveRen.Server.Management.Controls
{
	/// <summary>
	/// The schedule template editor the template list links to (its NewSharedPolicyTemplateEditorUrl,
	/// and SharedPolicyTemplateEditorUrl with "?Id=" the template's id): the template's name and its
	/// data (schedule, delivery, cache policy, rendering format) as JSON. Save stores a new template,
	/// or changes the template and the schedules that use it, and returns to ListUrl.
	/// </summary>
	[ToolboxItem(false)]
	public sealed class SharedPolicyTemplateEditor : CompositeControl
	{
		private TextBox _name;
		private TextBox _data;
		private Label _error;

		public string ListUrl
		{
			// Kept in view state so the value the hosting page sets survives postbacks; when it
			// was never set this gives an empty string, and Save redirects to that.
			get { return ViewState["ListUrl"] as string ?? string.Empty; }
			set { ViewState["ListUrl"] = value; }
		}

		private string TemplateId
		{
			// Read from the current request on every access, so the Id stays in the URL across
			// postbacks; null or empty means a new template.
			get { return Page.Request.QueryString["Id"]; }
		}

		/// <summary>
		/// The labels' AssociatedControlID values match the text boxes' IDs, so each label belongs
		/// to its box. The error label starts hidden, and only ShowError makes it visible.
		/// </summary>
		protected override void CreateChildControls()
		{
			Controls.Add(new Label { Text = "Name", AssociatedControlID = "_name" });
			Controls.Add(_name = new TextBox { ID = "_name" });
			Controls.Add(new Label { Text = "Template (JSON)", AssociatedControlID = "_data" });
			Controls.Add(_data = new TextBox { ID = "_data", TextMode = TextBoxMode.MultiLine, Rows = 20, Columns = 80 });
			var save = new Button { ID = "_save", Text = "Save" };
			save.Click += OnSave;
			Controls.Add(save);
			Controls.Add(_error = new Label { ID = "_error", CssClass = "sw-error", Visible = false });
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// The children must exist before the boxes are filled; on postback the boxes are left
			// alone so the user's posted text reaches OnSave.
			EnsureChildControls();
			if (Page.IsPostBack)
				return;

			var template = Find();
			// Defaults for a new template: starting today, recurring daily with interval 1, a
			// default cache policy and PDF rendering.
			var data = template == null
				? new SharedPolicyTemplateData
				{
					RecurrenceSet = new RecurrenceSet { StartDate = DateTime.Today, RecurrenceRules = new[] { new RecurrenceRule { Frequency = Frequency.Daily, Interval = 1 } } },
					CachePolicy = new CachePolicy(),
					RenderingFormat = "PDF"
				}
				: StorageDataSource.SelectSharedPolicyTemplateData(template);
			_name.Text = template == null ? string.Empty : template.Value.Name;
			// The indented JSON is the text the user edits and OnSave deserializes back.
			_data.Text = JsonConvert.SerializeObject(data, Formatting.Indented);
		}

		private IDocumentEnvelope<SharedPolicyTemplate> Find()
		{
			// Loads templates with int.MaxValue as the count from offset 0 and takes the first
			// whose id equals the Id query value converted to DocumentId; null when there is no Id
			// or none matches.
			return string.IsNullOrEmpty(TemplateId)
				? null
				: StorageDataSource.SelectSharedPolicyTemplates(int.MaxValue, 0, null).FirstOrDefault(x => x.Id == (DocumentId)TemplateId);
		}

		private void OnSave(object sender, EventArgs e)
		{
			var name = _name.Text.Trim();
			// The trimmed name must match the resource name rule: ".daily" fails for its leading
			// dot, "a/b" for its slash, and an empty name fails because the rule needs at least
			// one character.
			if (!Regex.IsMatch(name, InputOutputProcessor.ResourceNameValidationExpression))
			{
				ShowError(Resources.SR.ResourceNameValidationErrorMessage);
				return;
			}

			SharedPolicyTemplateData data;
			try
			{
				// The text is encoded as UTF-8 and read through the template serializer; only
				// JsonException is caught here, so other exceptions from it pass up.
				data = SharedPolicyTemplateDataSerializer.Deserialize(new MemoryStream(Encoding.UTF8.GetBytes(_data.Text)));
			}
			catch (JsonException exception)
			{
				ShowError(exception.Message);
				return;
			}
			// A null result, or data without a schedule or cache policy, is refused before
			// anything is stored.
			if (data == null || data.RecurrenceSet == null || data.CachePolicy == null)
			{
				ShowError("The template needs a schedule (RecurrenceSet) and a cache policy (CachePolicy).");
				return;
			}

			// Looked up again from the query Id instead of reused from OnLoad, so the save acts on
			// whatever the current request names.
			var template = Find();
			if (template == null)
			{
				// A new template goes in as a NewTemplate that carries only the name, with the
				// parsed data passed beside it.
				StorageDataSource.InsertSharedPolicyTemplate(new NewTemplate(new SharedPolicyTemplate { Name = name }), data);
			}
			else
			{
				template.Value.Name = name;
				StorageDataSource.UpdateSharedPolicyTemplate(template, data);
			}
			// Passing false keeps the redirect from ending the current request.
			Page.Response.Redirect(ListUrl, false);
		}

		private void ShowError(string message)
		{
			_error.Text = message;
			_error.Visible = true;
		}

		/// <summary>The template to insert, as the data source takes it (only its value is read).</summary>
		private sealed class NewTemplate : IDocumentEnvelope<SharedPolicyTemplate>
		{
			public NewTemplate(SharedPolicyTemplate value)
			{
				Value = value;
			}

			public SharedPolicyTemplate Value { get; private set; }

			public SharedPolicyTemplate Document { get { return Value; } }

			public string CollectionName { get { return Conventions.GetCollectionName<SharedPolicyTemplate>(); } }

			/// <summary>
			/// A document not stored yet has no id: DocumentId.Null, with version 0.
			/// </summary>
			public DocumentId Id { get { return DocumentId.Null; } }

			public int Version { get { return 0; } }

			/// <summary>
			/// The current time is taken on every read, and Modified repeats it, so two reads can
			/// give different values.
			/// </summary>
			public DateTime Created { get { return DateTime.Now; } }

			public string CreatedBy { get { return null; } }

			public DateTime Modified { get { return Created; } }

			public string ModifiedBy { get { return null; } }

			public string Comment { get { return null; } }

			public DocumentStatus Status { get { return default(DocumentStatus); } }

			public Operations EffectiveOps { get { return Operations.None; } }
		}
	}
}
