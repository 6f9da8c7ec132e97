/*
 * Rewrites the subreport and drillthrough references inside an uploaded report definition: it
 * turns report names into ids, turns ids back into names, or only checks that the referenced ids
 * resolve. PatchReportLinks chooses a lookup function and an element-rewrite action from the patch
 * action and the report kind, parses the XML and hands both to PatchReport. PatchReport walks
 * every reference and caches each lookup in a map it shares with its caller. When that map ends up
 * non-empty, the document is serialised back into data and the resolved ids are returned through
 * patchedIds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Validation;
using QuaveRen.Server.Errors;
using Newtonsoft.Json;
using TeslaDb.Common;
using TeslaDb;
using TeslaDb.Linq;

namespace QuaveRen.Server.Storage
{
  internal static class ReportPatchImpl
  {
    private const string ReportBaseUri = "resource://local/report";

    /// <summary>
    /// Only the Subreport, Page and Ddr report kinds are processed; any other kind returns null,
    /// leaves data untouched and leaves patchedIds empty.
    /// </summary>
    public static object PatchReportLinks(IDocumentCollection<Report> reports, string reportId, ReportType reportType, PatchAction action, ref byte[] data, out string[] patchedIds)
    {
      patchedIds = new string[] { };

      // Subreport and Page definitions hold references in child ReportName elements under the
      // root's default namespace, while Ddr definitions hold them in ReportName attributes on
      // Control elements.
      var isSubreport = reportType == ReportType.Subreport || reportType == ReportType.Page;
      var isDdr = reportType == ReportType.Ddr;

      if (!isSubreport && !isDdr)
        return null;

      Action<System.Xml.Linq.XElement, string, string> patchName = null;
      Func<string, string> mapReportName;

      // The bytes are read as text and parsed with DTDs ignored and no resolver, so external
      // entities are not fetched; whitespace is dropped here, and the document is indented with
      // tabs when it is written back.
      var document = System.Xml.Linq.XDocument.Load(System.Xml.XmlReader.Create(
        new StringReader(new StreamReader(new MemoryStream(data)).ReadToEnd()),
        new System.Xml.XmlReaderSettings
          {
            DtdProcessing = System.Xml.DtdProcessing.Ignore,
            XmlResolver = null,
            IgnoreWhitespace = true
          }));
      var ns = document.Root.GetDefaultNamespace();
      var map = new Dictionary<string, string>();

      switch(action)
      {
        case PatchAction.NameToId:
          if (isSubreport)
          {
            // A name that is already in resource-URI form yields its embedded id; otherwise the
            // first report with exactly that name supplies its id, and null means no report
            // matched.
            mapReportName = name =>
            {
              var subreport = reports.Find(r => r.Name == name).FirstOrDefault();
              return (subreport == null) ? DdrMapRefToId(name) : (string)subreport.IfNotNull(e => e.Id);
            };

            patchName = (element, id, name) =>
            {
              element.Element(ns + "ReportName").Value = string.Format("{0}?{1}", ReportBaseUri, id);

              // A drillthrough that points at the report being patched has its map entry set to
              // null, which keeps that id out of patchedIds.
              if(element.Name == ns + "Drillthrough")
              {
                if(id == reportId)
                  map[name] = null;
              }
            };
          }
          else
          {
            mapReportName = name => (string)reports.Find(r => r.Name == name).FirstOrDefault().IfNotNull(e => e.Id);
            patchName = (element, id, name) =>
            {
              element.Attribute("ReportName").Value = id;
            };
          }

          break;
        case PatchAction.ValidateIdRef:
          if (isSubreport)
          {
            // Here the reference must already be a resource URI; only its id part is taken, and
            // the store is not queried.
            mapReportName = DdrMapRefToId;
          }
          else
          {
            // The id counts as valid only when the store returns a report for it.
            mapReportName = (id) => (string)reports.Get(id).IfNotNull(e => e.Id);
          }

          // Validation changes no element, but the document is still re-saved below if any
          // reference was seen.
          patchName = (element, id, name) =>
          {
          };

          break;
        default:
          if (isSubreport)
          {
            // Turns a resource URI back into the referenced report's name; a value that is not in
            // URI form yields null.
            mapReportName = id => DdrMapRefToName(reports, id);
            patchName = (element, id, name) =>
            {
              element.Element(ns + "ReportName").Value = id;
            };
          }
          else
          {
            mapReportName = id => reports[id].IfNotNull(r => r.Name);
            patchName = (element, id, name) =>
            {
              element.Attribute("ReportName").Value = id;
            };
          }

          break;
      }

      var result = PatchReport(document, reportType, mapReportName, patchName, map);
      if(result != null)
        return result;

      // The map holds one entry per distinct reference value, so a non-empty map means at least
      // one reference was processed.
      if(map.Count > 0)
      {
        var output = new MemoryStream();
        var writer = new System.Xml.XmlTextWriter(output, System.Text.Encoding.UTF8)
                       {
                         Formatting = System.Xml.Formatting.Indented,
                         IndentChar = '\t'
                       };
        
        document.Save(writer);
        writer.Flush();

        data = output.ToArray();
        // Null entries, such as a drillthrough that refers to the report itself, are dropped from
        // patchedIds.
        patchedIds = map.Values.Where(id => id != null).ToArray();
      }

      return null;
    }

    private static object PatchReport(System.Xml.Linq.XDocument document, ReportType reportType, Func<string, string> mapReportName, Action<System.Xml.Linq.XElement, string, string> patchName, IDictionary<string, string> map)
    {
      var isSubreport = reportType == ReportType.Subreport || reportType == ReportType.Page;

      System.Collections.IEnumerable references;
      Func<System.Xml.Linq.XElement, string> refReportId;
      
      if (isSubreport)
      {
        var ns = document.Root.GetDefaultNamespace();
        // Subreport elements are visited before Drillthrough elements.
        references = document.Descendants(ns + "Subreport").Concat(document.Descendants(ns + "Drillthrough"));
        refReportId = element => element.Element(ns + "ReportName").IfNotNull(el => el.Value);
      }
      else
      {
        // A Ddr control counts as a reference only when its Type attribute is exactly
        // AR.Subreport.
        references = document.Descendants("Control").Select(e => new { Element = e, Type = e.Attribute("Type") }).Where(a => a.Type != null && a.Type.Value == "AR.Subreport").Select(a => a.Element);
        refReportId = element => element.Attribute("ReportName").IfNotNull(el => el.Value);
      }

      foreach(System.Xml.Linq.XElement element in references)
      {
        var childName = refReportId(element);

        // Elements that carry no reference value are skipped.
        if (childName != null)
        {
          string childId;

          // Each distinct name is looked up once, but a cached null is looked up again, so a self
          // drillthrough that patchName cleared is resolved afresh if it appears again.
          if(!map.TryGetValue(childName, out childId) || childId == null)
            map[childName] = childId = mapReportName(childName);

          // An unresolved reference aborts the whole patch with a localized validation error,
          // before data can be replaced.
          if(childId == null)
            throw new ValidationException(ValidationResult.FatalError(string.Format("Failed to locate subreport or found duplicate name for '{0}'", childName))).AddLocalizedMessage("FailedToLocateSubreport", childName);

          patchName(element, childId, childName);
        }
      }

      return null;
    }

    private static string DdrMapRefToName(IDocumentCollection<Report> reports, string url)
    {
      var match = Regex.Match(url, @"resource://local/report\?(?<id>[\da-fA-F]+)$");
      if(match.Success)
      {
        var id = match.Groups["id"].Value;
        var report = reports[id];
        return report.IfNotNull(r => r.Name);
      }

      return null;
    }
    
    private static string DdrMapRefToId(string url)
    {
      var match = Regex.Match(url, @"resource://local/report\?(?<id>[\da-fA-F]+)$");
      if (match.Success)
      {
        return match.Groups["id"].Value;
      }

      return null;
    }
  }

  /// <summary>
  /// Only NameToId and ValidateIdRef have their own cases in PatchReportLinks; IdToName and any
  /// other value take the default branch, which converts ids back into names.
  /// </summary>
  internal enum PatchAction
  {
    NameToId,
    ValidateIdRef,
    IdToName,
    // Names the upload and update routes use: they resolve names to ids, or with
    // "nopatchref" only check the ids.
    Normal = NameToId,
    None = NameToId,
    NoSubstitutions = ValidateIdRef,
    Invalidate = ValidateIdRef
  }
}
