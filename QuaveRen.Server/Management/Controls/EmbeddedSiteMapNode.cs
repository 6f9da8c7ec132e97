/*
 * Builds a tree of site map nodes from XML elements and filters the entries by request and license
 * state. Read walks the child elements of a root and drops those whose "appearAt" condition is not
 * met, using AppearAtFilter. It takes the title, description, target and URL from the resource
 * manager under the node's resourceKey, and falls back to the element's attributes. Read is an
 * iterator and hands Children an unevaluated recursive call, so the filtering and localizing run
 * again each time a level is enumerated. Those runs use the HttpContext and license state current
 * at that moment.
 */
using QuaveRen.Server.Management.Resources;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace QuaveRen.Server.Management.Controls
{
	internal sealed class EmbeddedSiteMapNode
	{
		private readonly IDictionary<string, string> _dictionary;

		/// <summary>
		/// Looks up a raw attribute value by its local name. Gives null when the element had no
		/// such attribute, so callers can read any extra attribute without checking first.
		/// </summary>
		public string this[string value]
		{
			get
			{
				if (!this._dictionary.ContainsKey(value))
				{
					return null;
				}
				return this._dictionary[value];
			}
		}

		public IEnumerable<EmbeddedSiteMapNode> Children
		{
			get;
			private set;
		}

		public string Class
		{
			get;
			private set;
		}

		public string Description
		{
			get;
			private set;
		}

		public string ResourceKey
		{
			get;
			private set;
		}

		public string Target
		{
			get;
			private set;
		}

		public string Title
		{
			get;
			private set;
		}

		public string Url
		{
			get;
			private set;
		}

		private EmbeddedSiteMapNode(IDictionary<string, string> dictionary)
		{
			if (dictionary == null)
			{
				throw new ArgumentNullException("dictionary");
			}
			this._dictionary = dictionary;
		}

		/// <summary>
		/// Nothing runs until the result is enumerated. A null root yields an empty sequence, which
		/// is how leaf nodes end up with empty Children.
		/// </summary>
		public static IEnumerable<EmbeddedSiteMapNode> Read(XElement root, Func<string, string> resolveUrl)
		{
			if (root == null)
			{
				yield break;
			}
			foreach (XElement element in EmbeddedSiteMapNode.AppearAtFilter.Process(root.Elements()))
			{
				string resourceKey = EmbeddedSiteMapNode.AttributeOrDefault(element, "resourceKey");
				string title = EmbeddedSiteMapNode.Localize(resourceKey, "Title");
				string description = EmbeddedSiteMapNode.Localize(resourceKey, "Description");
				string cssClass = EmbeddedSiteMapNode.AttributeOrDefault(element, "class");
				// Target and Url prefer the localized resource over the attribute. Title and
				// Description have no attribute fallback: below, they fall back to the resourceKey
				// itself.
				string target = EmbeddedSiteMapNode.Localize(resourceKey, "Target") ?? EmbeddedSiteMapNode.AttributeOrDefault(element, "target");
				string url = EmbeddedSiteMapNode.Localize(resourceKey, "Url") ?? EmbeddedSiteMapNode.AttributeOrDefault(element, "url");
				// Keys are local names only, so two attributes with the same local name in
				// different namespaces make ToDictionary throw an ArgumentException.
				EmbeddedSiteMapNode node = new EmbeddedSiteMapNode(element.Attributes().ToDictionary((XAttribute x) => x.Name.LocalName, (XAttribute x) => x.Value));
				node.ResourceKey = resourceKey;
				node.Title = title ?? resourceKey;
				node.Description = description ?? resourceKey;
				node.Class = cssClass;
				node.Target = target;
				// resolveUrl is called only when a URL was found, so it never receives null.
				node.Url = (url == null ? null : resolveUrl(url));
				node.Children = EmbeddedSiteMapNode.Read(element, resolveUrl);
				yield return node;
			}
		}

		/// <summary>
		/// Builds the resource name from the key and suffix: key "Home" with "Title" gives
		/// "SiteMap_Home_Title". A missing resource gives null. string.Concat treats a null key as
		/// empty, which gives "SiteMap__Title".
		/// </summary>
		private static string Localize(string key, string suffix)
		{
			return SR.ResourceManager.GetString(string.Concat("SiteMap_", key, "_", suffix), SR.Culture);
		}

		private static string AttributeOrDefault(XElement el, XName name)
		{
			XAttribute attribute = el.Attribute(name);
			if (attribute != null)
			{
				return attribute.Value;
			}
			return null;
		}

		/// <summary>
		/// Hides elements whose single "appearAt" value names a condition that does not hold for
		/// the current request. Elements without the attribute, or with an unknown value, always
		/// pass.
		/// </summary>
		private static class AppearAtFilter
		{
			private const string AppearAtAttribute = "appearAt";

			private const string LocalRequest = "localRequest";

			private const string FirstLocalLogon = "firstLocalLogon";

			private const string NoLicenses = "noLicenses";

			private const string DesignerAddon = "designerAddon";

			private static bool IsLocalRequest
			{
				get
				{
					return HttpContextExtensions.IsLocal(HttpContext.Current);
				}
			}

			private static bool IsFirstLocalLogon
			{
				get
				{
					return HttpContextExtensions.IsFirstLocalLogon(HttpContext.Current);
				}
			}

			/// <summary>
			/// Counts as licensed when no license manager service is registered, so "noLicenses"
			/// entries are hidden in that case too.
			/// </summary>
			private static bool HasLicense
			{
				get
				{
					QuaveRen.Server.Licensing.ILicenseManager service = ServiceFactory.Instance.Get<QuaveRen.Server.Licensing.ILicenseManager>();
					if (service == null)
					{
						return true;
					}
					return Enumerable.FirstOrDefault(service.GetLicenses()) != null;
				}
			}

			private static bool HasDesignerAddonLicense
			{
				get
				{
					QuaveRen.Server.Licensing.ILicenseManager service = ServiceFactory.Instance.Get<QuaveRen.Server.Licensing.ILicenseManager>();
					if (service != null)
					{
						QuaveRen.Server.Licensing.LicenseStatus licenseStatus = service.GetLicenseStatus(QuaveRen.Server.Licensing.SubjectFactory.GetDesignerAddonId());
						// Trial and Activated count as licensed here. Every other status
						// hides "designerAddon" entries.
						return licenseStatus == QuaveRen.Server.Licensing.LicenseStatus.Trial || licenseStatus == QuaveRen.Server.Licensing.LicenseStatus.Activated;
					}
					return false;
				}
			}

			public static IEnumerable<XElement> Process(IEnumerable<XElement> elements)
			{
				// Each predicate returns true to hide, and matches only its exact value. For
				// example, appearAt="noLicenses" hides the element once any license exists, and
				// appearAt="localRequest" hides it for remote requests. Any other value makes
				// every predicate return false.
				Func<string, bool>[] hidePredicates = new Func<string, bool>[] { (string x) => (x != "localRequest" ? false : !EmbeddedSiteMapNode.AppearAtFilter.IsLocalRequest), (string x) => (x != "firstLocalLogon" ? false : !EmbeddedSiteMapNode.AppearAtFilter.IsFirstLocalLogon), (string x) => (x != "noLicenses" ? false : EmbeddedSiteMapNode.AppearAtFilter.HasLicense), (string x) => (x != "designerAddon" ? false : !EmbeddedSiteMapNode.AppearAtFilter.HasDesignerAddonLicense) };
				// The license and request properties are queried again for each element with an
				// attribute, because the predicates call them lazily. Any stops at the first
				// predicate that hides the element.
				return
					from a in 
						from el in elements
						select new { el = el, attr = el.Attribute("appearAt") }
					where (a.attr == null || !Enumerable.Any<Func<string, bool>>(hidePredicates, (Func<string, bool> predicate) => predicate(a.attr.Value)))
					select a.el;
			}
		}
	}
}
