/*
 * Builds site map nodes for a page from one of two embedded XML site maps, chosen by the master
 * page, and resolves their URLs relative to that page.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Xml.Linq;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls
{
    internal sealed class EmbeddedSiteMap
    {
        public static IEnumerable<EmbeddedSiteMapNode> Create(Page page)
        {
            if (page == null)
                throw new ArgumentNullException("page");

            XDocument document = ResolveDocument(page.Master);
            return ResolveSiteMap(document, page.ResolveUrl);
        }

        private static XDocument ResolveDocument(MasterPage master)
        {
            // No master page, or an empty ConfigurationMode attribute, selects the admin map, and
            // any non-empty value selects the configuration map.
            bool isAdminMode = (master == null || String.IsNullOrEmpty(master.Attributes["ConfigurationMode"]));
            return XDocument.Parse(isAdminMode ? TextFiles.SiteMap_Admin : TextFiles.SiteMap_Config);
        }

        private static IEnumerable<EmbeddedSiteMapNode> ResolveSiteMap(XDocument document, Func<string, string> resolveUrl)
        {
            return EmbeddedSiteMapNode.Read(document.Root, resolveUrl);
        }
    }
}
