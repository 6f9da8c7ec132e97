/*
 * Renders a diagnostic report page from the result of DiagnosticProvider.GetDiagnosticResult, or
 * sends that result as a zipped text file, or shows a waiting dialog that reloads the page until a
 * result exists. OnInit picks one of these paths, and only on a first request that is neither a
 * postback nor a callback. On the HTML path, ProcessHtml walks the category tree into _resultSet,
 * and RenderContents later groups those records into category and subcategory blocks. Each
 * record's status picks its CSS class, and the worst status in a group picks the class of that
 * group's header. OnPreRender registers a script that turns the details toggles into tooltips.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Remoting.Diagnostics;

namespace QuaveRen.Server.Management.Controls
{
    [ToolboxItem(false)]
    public sealed class Doctor : ClientControl
    {
        /// <summary>
        /// Name of the single text entry inside the archive built by ProcessZip.
        /// </summary>
        private const string DiagnosticReportName = "DiagnosticReport.txt";

        /// <summary>
        /// CSS class names used in the markup built by RenderContents and in the tooltip selectors
        /// registered in OnPreRender.
        /// </summary>
        private static class Css
        {
            public const string Category = "diagnostic-category";
            public const string SubCategory = "diagnostic-subcategory";
            public const string RecordList = "diagnostic-record-list";
            public const string SubcategoryList = "diagnostic-subcategory-list";
            public const string RecordContent = "diagnostic-record-content";
            public const string RecordDetails = "diagnostic-record-details";
            public const string RecordDetailsLink = "diagnostic-record-details-link";
            public const string RecordAllDetailsLink = "diagnostic-record-all-details-link";
            public const string HelpLink = "diagnostic-record-help-link";

            /// <summary>
            /// statusToCss in RenderContents maps each RecordStatus to one of these four classes.
            /// </summary>
            public const string Error = "diagnostic-error";
            public const string Warning = "diagnostic-warning";
            public const string Healthy = "diagnostic-success";
            public const string Information = "diagnostic-information";
        }

        /// <summary>
        /// Member order is significant: RenderContents compares statuses with the greater-than
        /// operator, so each later member outranks the earlier ones and Error is the worst.
        /// </summary>
        internal enum RecordStatus
        {
            Information,
            Healthy,
            Warning,
            Error,
        }

        /// <summary>
        /// One test result flattened for display: the two category levels it is grouped under, its
        /// HTML-encoded label and details, its status and an optional help code.
        /// </summary>
        internal sealed class TestRecord
        {
            public string Category { get; private set; }
            public string SubCategory { get; private set; }
            public string Label { get; private set; }
            public string Details { get; private set; }
            public RecordStatus Status { get; private set; }
            public string HelpCode { get; private set; }

            /// <summary>
            /// categories is the chain of category names from the root down to the test's parent,
            /// in the form ProcessItem passes it.
            /// </summary>
            public static TestRecord FromTest(DiagnosticTest test, params DiagMessage[] categories)
            {
                if (test == null)
                    throw new ArgumentNullException("test");

                // Checking and Unknown both display as Information, and any status outside the
                // listed ones throws NotSupportedException.
                Func<DiagnosticTestStatus, RecordStatus> toRecordStatus = (status) =>
                {
                    switch (status)
                    {
                        case DiagnosticTestStatus.Failed:
                            return RecordStatus.Error;
                        case DiagnosticTestStatus.Attention:
                            return RecordStatus.Warning;
                        case DiagnosticTestStatus.Passed:
                            return RecordStatus.Healthy;
                        case DiagnosticTestStatus.Checking:
                            return RecordStatus.Information;
                        case DiagnosticTestStatus.Unknown:
                            return RecordStatus.Information;

                        default:
                            throw new NotSupportedException();
                    }
                };

                string[] cats = categories.Select(c => GetLocalizedCategoryName(c, null)).ToArray();

                string categoryName;
                string subCategoryName;
                // Only the first two category levels are used for grouping. With no categories the
                // record goes under Server/Diagnostics, with one name "A" under Server/A, and with
                // "A", "B", "C" under A/B, so "C" is dropped.
                if (cats.Length == 0)
                {
                    categoryName = Resources.SR.Diag_Category_Server;
                    subCategoryName = Resources.SR.Diag_Category_Diagnostics;
                }
                else if (cats.Length == 1)
                {
                    categoryName = Resources.SR.Diag_Category_Server;
                    subCategoryName = cats[0];
                }
                else
                {
                    categoryName = cats[0];
                    subCategoryName = cats[1];
                }

                StringBuilder sb = new StringBuilder();
                // Details are gathered only when the status is known, so an Unknown test gets
                // empty details and RenderContents draws no toggle for it.
                if (test.Status != DiagnosticTestStatus.Unknown)
                {
                    // Each information message is followed by a space. An exception, if present,
                    // goes on a new line as its ToString text.
                    foreach (DiagMessage info in test.Detail.Information)
                    {
                        sb.Append(FormatDiagMessage(info));
                        sb.Append(" ");
                    }
                    if (test.Detail.Exception != null)
                    {
                        sb.AppendLine().Append(test.Detail.Exception);
                    }
                }

                // Details and Label are HTML-encoded here, and RenderContents writes them into
                // the markup as they stand.
                return new TestRecord
                    {
                        Category = categoryName,
                        SubCategory = subCategoryName,
                        Label = InputOutputProcessor.HtmlEncode(FormatDiagMessage(test.Description)),
                        Details = InputOutputProcessor.HtmlEncode(sb.ToString()),
                        Status = toRecordStatus(test.Status),
                        HelpCode = test.HelpCode
                    };
            }
        }

        /// <summary>
        /// Dialog shown while no diagnostic result is available; its body is a single
        /// busy-indicator div.
        /// </summary>
        [ToolboxItem(false)]
        private sealed class LoadingDiagnosticDialog : InlineDialogBase
        {
            protected override Control CreateContent()
            {
                var result = new HtmlGenericControl("div") { InnerHtml = "&nbsp;" };
                result.Attributes.Add("class", "sw-busy-div");
                return result;
            }
        }

        /// <summary>
        /// Error code e17001 is replaced by a dedicated help path from the resources. Any other
        /// code becomes an anchor, so "e123" resolves to Doctor_HelpUrl followed by "#e123".
        /// </summary>
        private string GetHelpLink(string errorCode)
        {
            switch (errorCode)
            {
                case "e17001": // Smtp error
                    errorCode = Resources.SR.SmtpErrorHelpLink;
                    break;
                default:
                    errorCode = '#' + errorCode;
                    break;
            }

            return ResolveUrl(String.Format("{0}{1}",
                Resources.SR.Doctor_HelpUrl,
                errorCode));
        }

        /// <summary>
        /// The generated markup calls toggleDetails and showAllDetails on the client object named
        /// InstanceName.
        /// </summary>
        protected override string ResourceScript
        {
            get
            {
                return "QuaveRen.Server.Management.Resources.Scripts.Doctor.js";
            }
        }

        /// <summary>
        /// Filled by ProcessHtml during OnInit and read by RenderContents. It stays empty on
        /// postbacks, callbacks, the waiting path and the zip path, so RenderContents then writes
        /// no report.
        /// </summary>
        private readonly List<TestRecord> _resultSet = new List<TestRecord>();

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            if (Page.IsPostBack || Page.IsCallback)
                return;

            // A null result means diagnostics are not ready yet, so a self-reloading wait dialog
            // is shown instead.
            DiagnosticResult result = DiagnosticProvider.GetDiagnosticResult();

            if (result == null)
            {
                Controls.Add(WaitDiagnosticPageAjaxControl());
                return;
            }

            // The zip path ends the response inside ProcessZip, so neither the download link nor
            // the HTML records are built.
            if (Context.Request.Params["download"] == "zip")
            {
                ProcessZip(result);
                return;
            }

            // Setting Query replaces the whole query string, so other parameters of the current
            // URL are not carried into the download link.
            UriBuilder downloadReportUri = new UriBuilder(Context.Request.Url);
            downloadReportUri.Query = "download=zip";

            Controls.Add(new HyperLink()
            {
                NavigateUrl = downloadReportUri.ToString(),
                Text = Resources.SR.DownloadDiagnosticsReport
            });

            ProcessHtml(result);
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            // The script block is registered once per page under the key typeof(Doctor) plus
            // "Doctor.Tooltip" and runs in a jQuery document-ready handler.
            if (Page != null)
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendLine(@"$(function() {");
                sb.AppendFormat(@"$('div.{0}').tooltip( {{ showURL: false }});", Css.RecordDetailsLink);
                sb.AppendFormat(@"$('div.{0}').tooltip( {{ showURL: false }});", Css.RecordAllDetailsLink);
                sb.AppendLine(@"});");

                Page.ClientScript.RegisterClientScriptBlock(typeof(Doctor), "Doctor.Tooltip", sb.ToString(), true);
            }
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            base.RenderContents(writer);

            Func<RecordStatus, string> statusToCss = (status) =>
            {
                switch (status)
                {
                    case RecordStatus.Error:
                        return Css.Error;
                    case RecordStatus.Warning:
                        return Css.Warning;
                    case RecordStatus.Healthy:
                        return Css.Healthy;
                    case RecordStatus.Information:
                        return Css.Information;
                    default:
                        throw new NotSupportedException();
                }
            };

            StringBuilder sb = new StringBuilder();

            // With no records nothing is written, not even the toggle-all control.
            if (_resultSet != null && _resultSet.Count > 0)
            {
                sb.Append("<br/>").Append("<br/>").AppendLine();

                RecordStatus categoryStatus;
                StringBuilder subCategoryContent;

                RecordStatus subCategoryStatus;
                StringBuilder recordContent;

                string newGuid;
                bool hasDetails;
                bool hasHelpCode;
                string decodeColor;

                // GroupBy keeps the order in which categories, subcategories and records first
                // appear in _resultSet.
                foreach (var c in _resultSet.GroupBy(x => x.Category))
                {
                    // A category starts at Healthy and a subcategory at Information. So a
                    // subcategory holding one Information and one Warning record shows Warning,
                    // while a category holding only Information records still shows Healthy.
                    categoryStatus = RecordStatus.Healthy;
                    subCategoryContent = new StringBuilder();
                    subCategoryContent.AppendFormat("<div class='{0}'>", Css.SubcategoryList);

                    foreach (var sc in c.GroupBy(x => x.SubCategory))
                    {
                        subCategoryStatus = RecordStatus.Information;
                        recordContent = new StringBuilder();
                        recordContent.AppendFormat("<ul class='{0}'>", Css.RecordList);

                        foreach (var record in sc)
                        {
                            // A fresh GUID per record links its toggle div to its details div
                            // through the cid attribute.
                            newGuid = Guid.NewGuid().ToString();
                            hasDetails = !String.IsNullOrEmpty(record.Details);
                            hasHelpCode = !String.IsNullOrEmpty(record.HelpCode);

                            recordContent.AppendFormat("<li class='{0}'>", statusToCss(record.Status));
                            if (hasDetails)
                            {
                                // Label and Details were HTML-encoded in FromTest. Category names
                                // and resource strings are inserted as they stand.
                                recordContent.AppendFormat("<div class='{0}' title=\"{1}\" onclick='{2}; return false;'></div>",
                                    Css.RecordDetailsLink,
                                    Resources.SR.ToggleDetails,
                                    InstanceName + ".toggleDetails(\"" + newGuid + "\")");
                            }
                            if (hasHelpCode)
                            {
                                recordContent.AppendFormat("<a class='{0}' title=\"{1}\" href='{2}' target='_blank'></a>",
                                    Css.HelpLink,
                                    Resources.SR.ShowHelp,
                                    GetHelpLink(record.HelpCode));
                            }
                            recordContent.AppendFormat("<div class='{0}'>{1}</div>", Css.RecordContent, record.Label);
                            if (hasDetails)
                            {
                                // Details of Healthy and Information records start hidden with an
                                // inline display:none style, while Warning and Error details start
                                // expanded.
                                decodeColor = record.Status == RecordStatus.Healthy || record.Status == RecordStatus.Information ? "display:none" : "";
                                recordContent.AppendFormat("<div class='{0}' cid='{2}' type='details' style='{3}'>{1}</div>",
                                    Css.RecordDetails,
                                    record.Details,
                                    newGuid,
                                    decodeColor);
                            }
                            recordContent.AppendLine("</li>");

                            // Keeps the worst status seen so far for the enclosing category and
                            // subcategory.
                            if (record.Status > categoryStatus)
                                categoryStatus = record.Status;

                            if (record.Status > subCategoryStatus)
                                subCategoryStatus = record.Status;
                        }

                        recordContent.AppendLine("</ul>");

                        // The subcategory header is built only after its records are scanned,
                        // because its status is known only then. It is still placed before the
                        // record list in the output.
                        subCategoryContent.AppendFormat("<div class='{0} {1}'>{2}</div>",
                                Css.SubCategory,
                                statusToCss(subCategoryStatus),
                                sc.Key);
                        subCategoryContent.AppendLine();

                        subCategoryContent.Append(recordContent);
                    }

                    subCategoryContent.AppendLine("</div>");

                    sb.AppendFormat("<div class='{0}'>{1}</div>", Css.Category, c.Key);
                    sb.AppendLine();

                    sb.Append(subCategoryContent);
                    sb.AppendLine();
                }

                // One toggle-all control follows all the categories.
                sb.AppendFormat("<div class='{0}' title='{1}' onclick='{2}; return false;'></div>",
                    Css.RecordAllDetailsLink,
                    Resources.SR.ToggleAllDetails,
                    InstanceName + ".showAllDetails()");
                sb.AppendLine();
            }

            writer.Write(sb.ToString());
        }

        private static string FormatDiagMessage(DiagMessage message)
        {
            return FormatDiagMessage(message, null);
        }

        private static string FormatDiagMessage(DiagMessage message, CultureInfo culture)
        {
            return FormatDiagMessage(message.MessageKey, message.Data, culture);
        }

        /// <summary>
        /// An empty key joins the data values with spaces. Otherwise the key is looked up in SR for
        /// the given culture, and a null culture uses the resource manager's current UI culture. A
        /// missing resource traces a warning and returns the key itself. Otherwise the data is
        /// formatted with the given culture, or with the current culture when none is given.
        /// </summary>
        private static string FormatDiagMessage(string messageKey, object[] data, CultureInfo culture)
        {
            CultureInfo cult = culture ?? CultureInfo.CurrentCulture;

            if (String.IsNullOrEmpty(messageKey))
            {
                return String.Join(" ", data.Select(x => Convert.ToString(x, cult)).ToArray());
            }

            string formatStr = Resources.SR.ResourceManager.GetString(messageKey, culture);

            if (formatStr == null)
            {
                DiagContext.Global.TraceWarning("Missed diagnostic message resource: {0}", messageKey);
                return messageKey;
            }

            return String.Format(cult, formatStr, data);
        }

        /// <summary>
        /// Category names are looked up under the prefix "Diag_Category_", so a key "X" resolves
        /// resource Diag_Category_X. If that resource is missing, the prefixed key is returned as
        /// the name.
        /// </summary>
        private static string GetLocalizedCategoryName(DiagMessage categoryName, CultureInfo culture)
        {
            return FormatDiagMessage("Diag_Category_" + categoryName.MessageKey, categoryName.Data, culture);
        }

        /// <summary>
        /// Each category passes a copy of the parent chain with its own name appended to its
        /// children. Each test becomes a record carrying that chain, and items of any other type
        /// are ignored.
        /// </summary>
        private void ProcessItem(DiagnosticItem item, params DiagMessage[] parentCategories)
        {
            DiagnosticCategory category = item as DiagnosticCategory;
            DiagnosticTest test = item as DiagnosticTest;

            if (category != null)
            {
                List<DiagMessage> newCategories = new List<DiagMessage>(parentCategories) { category.Name };

                foreach (DiagnosticItem subItem in category.Items)
                {
                    ProcessItem(subItem, newCategories.ToArray());
                }

                return;
            }

            if (test != null)
            {
                _resultSet.Add(TestRecord.FromTest(test, parentCategories));
            }
        }

        private void ProcessHtml(DiagnosticResult result)
        {
            foreach (DiagnosticItem item in result.Items)
            {
                ProcessItem(item);
            }
        }

        /// <summary>
        /// The whole archive is built in memory before anything is sent. The archive is opened with
        /// leaveOpen true, so disposing it completes the zip without closing openStream, which is
        /// then rewound and copied to the response.
        /// </summary>
        private void ProcessZip(DiagnosticResult result)
        {
            using (MemoryStream openStream = new MemoryStream())
            {
                using (ZipArchive archive = new ZipArchive(openStream, ZipArchiveMode.Create, true))
                {
                    using (Stream entryPreviewStream = archive.CreateEntry(DiagnosticReportName).Open())
                    {
                        using (StreamWriter writer = new StreamWriter(entryPreviewStream))
                        {
                            foreach (DiagnosticItem item in result.Items)
                            {
                                ProcessZipItem(writer, item);
                            }

                            writer.Flush();
                            entryPreviewStream.Flush();
                        }
                    }
                }

                // Headers are cleared and buffering is turned off so the zip bytes go straight to
                // the client. Response.End then ends the request, so no page markup follows.
                Context.Response.ClearHeaders();
                Context.Response.BufferOutput = false;
                Context.Response.StatusCode = 200;
                Context.Response.ContentType = "application/x-zip-compressed";
                Context.Response.AddHeader(
                    "Content-Disposition", "attachment; filename=\"diagnostic-report.zip\"");

                openStream.Seek(0, SeekOrigin.Begin);
                openStream.CopyTo(Context.Response.OutputStream);

                Context.Response.Flush();
                Context.Response.End();
            }
        }

        /// <summary>
        /// Writes plain text without indentation. A category becomes a "Category name:" line, and a
        /// test becomes its status enum name and description, then one line per information
        /// message, then the exception line, which is blank when there is no exception.
        /// </summary>
        private static void ProcessZipItem(StreamWriter writer, DiagnosticItem item)
        {
            DiagnosticCategory category = item as DiagnosticCategory;
            DiagnosticTest test = item as DiagnosticTest;

            if (category != null)
            {
                writer.Write("Category {0}:", GetLocalizedCategoryName(category.Name, ZipMessagesCulture));
                writer.WriteLine();

                foreach (DiagnosticItem subItem in category.Items)
                {
                    ProcessZipItem(writer, subItem);
                }

                return;
            }

            if (test != null)
            {
                writer.Write("{0}: {1}", test.Status, FormatDiagMessage(test.Description, ZipMessagesCulture));
                writer.WriteLine();

                foreach (DiagMessage message in test.Detail.Information)
                {
                    writer.WriteLine(FormatDiagMessage(message, ZipMessagesCulture));
                }

                writer.WriteLine(test.Detail.Exception);
            }
        }

        /// <summary>
        /// Fixed en-US culture, so the downloaded report text does not depend on the request's
        /// culture.
        /// </summary>
        private static CultureInfo ZipMessagesCulture
        {
            get { return CultureInfo.GetCultureInfo("en-US"); }
        }

        /// <summary>
        /// Returns the wait dialog plus a script that reloads after 5 seconds. The reload URL has
        /// its query cleared, so a request for download=zip that arrives before results exist
        /// reloads into the HTML view.
        /// </summary>
        private Control WaitDiagnosticPageAjaxControl()
        {
            LoadingDiagnosticDialog dialog = new LoadingDiagnosticDialog();
            dialog.Title = Resources.SR.DiagnosticReportIsLoading;
            dialog.CssClass = "loading-diagnostic-dialog";

            HtmlGenericControl reloadScript = new HtmlGenericControl()
            {
                InnerHtml = String.Format(
                    @"<script type='text/javascript'>setTimeout('window.location.href = ""{0}""', 5000);</script>",
                    new UriBuilder(Context.Request.Url) { Query = "" })
            };

            return new HtmlGenericControl("center") { Controls = { reloadScript, dialog } };
        }
    }
}
