/*
 * Installer custom actions that edit XML config files in place with LINQ to XML. The two patch
 * actions split CustomActionData on ';', and their Internal methods load the file named by the
 * first value, run the patch helpers in a fixed order and save only if none of them throws. Most
 * helpers walk to a parent element, look for a matching element and add a template only when it is
 * absent, while httpRuntime attributes are overwritten. Templates are static fields parsed once
 * and shared by all calls.
 */
using System;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using System.Xml.Linq;
using System.Linq;
using Microsoft.Win32;


namespace Custom
{
	public static class PatchConfigs
	{
		private static readonly XNamespace AsmV1 = "urn:schemas-microsoft-com:asm.v1";

		/// <summary>
		/// Used when the root has no system.web: adding it creates system.web and an empty
		/// httpRuntime in one step, which PatchHttpRuntimeSection then re-reads and fills with
		/// attributes.
		/// </summary>
		private static readonly XElement HttpRuntimeUpperSection = XElement.Parse(@"
        <system.web><httpRuntime/></system.web>");

		private static readonly XElement HttpRuntimeSection = XElement.Parse(@"
        <httpRuntime/>");

		/// <summary>
		/// One of three nested templates, one for each level PatchConfigSectionsSection may find
		/// missing: the whole configSections block, just the section group, or just the dataModel
		/// section. All three hold the same declaration, so each path gives the same result.
		/// </summary>
		private static readonly XElement ConfigSectionsSection = XElement.Parse(@"
	<configSections>
		<sectionGroup name='quaveRen.server'>
			<section name='dataModel' type='QuaveRen.DataModel.SemanticModeling.RelationalModel.DataModelSection, QuaveRen.DataModel.SemanticModeling'
							 allowLocation='true' allowDefinition='Everywhere' restartOnExternalChanges='true' />
		</sectionGroup>
	</configSections>");


    private static readonly XElement SectionGroupArsSection = XElement.Parse(@"
		<sectionGroup name='quaveRen.server'>
			<section name='dataModel' type='QuaveRen.DataModel.SemanticModeling.RelationalModel.DataModelSection, QuaveRen.DataModel.SemanticModeling'
							 allowLocation='true' allowDefinition='Everywhere' restartOnExternalChanges='true' />
		</sectionGroup>");

		private static readonly XElement DataModelSection = XElement.Parse(@"
	<section name='dataModel' type='QuaveRen.DataModel.SemanticModeling.RelationalModel.DataModelSection, QuaveRen.DataModel.SemanticModeling'
		 allowLocation='true' allowDefinition='Everywhere' restartOnExternalChanges='true' />");


		/// <summary>
		/// Templates for the same three levels of the data model settings. string.Format fills {0}
		/// with the prefix from PatchArsSection, so the agent prefix ..\ gives LocationPath
		/// ..\DataProviders.
		/// </summary>
		private static readonly string ArsSection = @"
	<quaveRen.server>
		<dataModel>
			<dataProviders LocationPath='{0}DataProviders' />
		</dataModel>
	</quaveRen.server>";

    private static readonly string ArsDataModelSection = @"
		<dataModel>
			<dataProviders LocationPath='{0}DataProviders' />
		</dataModel>";

    private static readonly string ArsDataProvidersSection = @"
			<dataProviders LocationPath='{0}DataProviders' />";

		/// <summary>
		/// Attribute name and value pairs written onto httpRuntime by PatchHttpRuntimeSection; the
		/// values are written as text and replace whatever the file held.
		/// </summary>
		private static readonly string HttpRequestValidationModeAttribute = "requestValidationMode";

		private static readonly string HttpRequestValidationModeAttributeValue = "2.0";

		private static readonly string HttpRelaxedUrlMappingAttribute = "relaxedUrlToFileSystemMapping";

		private static readonly string HttpRelaxedUrlMappingAttributeValue = "True";

		private static readonly string HttpMaxRequestLengthAttribute = "maxRequestLength";

		private static readonly string HttpMaxRequestLengthAttributeValue = "2097151";

		private static readonly string HttpExecutionTimeoutAttribute = "executionTimeout";

		private static readonly string HttpExecutionTimeoutAttributeValue = "300";

    /// <summary>
    /// PatchAssembliesSection merges these one at a time, matching on the whole assembly attribute
    /// string, so a reference to another version of the same assembly does not count as present.
    /// </summary>
    private static readonly XElement AssembliesElement = XElement.Parse(@"<assemblies>
	<add assembly='System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=B77A5C561934E089'/>
	<add assembly='System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35'/>
	<add assembly='System.Data.DataSetExtensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=B77A5C561934E089'/>
	<add assembly='System.Data.SQLite, Version=1.0.66.0, Culture=neutral, PublicKeyToken=DB937BC2D44FF139'/>
</assemblies>");


    /// <summary>
    /// Section group declarations added by RegisterConfigSection or, through PatchSectionGroups,
    /// only when no group of the same name is declared.
    /// </summary>
    private static readonly XElement WebExtensionsElement = XElement.Parse(@"
			<sectionGroup name=""system.web.extensions"" type=""System.Web.Configuration.SystemWebExtensionsSectionGroup, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35"">
				<sectionGroup name=""scripting"" type=""System.Web.Configuration.ScriptingSectionGroup, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35"">
					<section name=""scriptResourceHandler"" type=""System.Web.Configuration.ScriptingScriptResourceHandlerSection, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35"" requirePermission=""false"" allowDefinition=""MachineToApplication""/>
					<sectionGroup name=""webServices"" type=""System.Web.Configuration.ScriptingWebServicesSectionGroup, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35"">
						<section name=""jsonSerialization"" type=""System.Web.Configuration.ScriptingJsonSerializationSection, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35"" requirePermission=""false"" allowDefinition=""Everywhere""/>
						<section name=""profileService"" type=""System.Web.Configuration.ScriptingProfileServiceSection, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35"" requirePermission=""false"" allowDefinition=""MachineToApplication""/>
						<section name=""authenticationService"" type=""System.Web.Configuration.ScriptingAuthenticationServiceSection, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35"" requirePermission=""false"" allowDefinition=""MachineToApplication""/>
						<section name=""roleService"" type=""System.Web.Configuration.ScriptingRoleServiceSection, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35"" requirePermission=""false"" allowDefinition=""MachineToApplication""/>
					</sectionGroup>
				</sectionGroup>
			</sectionGroup>");
    private static readonly XElement ServiceModelElement = XElement.Parse(@"
			<sectionGroup name=""system.serviceModel"" type=""System.ServiceModel.Configuration.ServiceModelSectionGroup, System.ServiceModel, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"">
				<section name=""behaviors"" type=""System.ServiceModel.Configuration.BehaviorsSection, System.ServiceModel, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089""/>
				<section name=""bindings"" type=""System.ServiceModel.Configuration.BindingsSection, System.ServiceModel, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089""/>
				<section name=""client"" type=""System.ServiceModel.Configuration.ClientSection, System.ServiceModel, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089""/>
				<section name=""serviceHostingEnvironment"" type=""System.ServiceModel.Configuration.ServiceHostingEnvironmentSection, System.ServiceModel, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"" allowDefinition=""MachineToApplication""/>
				<section name=""services"" type=""System.ServiceModel.Configuration.ServicesSection, System.ServiceModel, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089""/>
			</sectionGroup>");


		/// <summary>
		/// Builds a predicate that matches two elements only when both carry the named attribute
		/// and the values are equal by ordinal comparison. address="json" and address="JSON" do not
		/// match, and an element without the attribute never matches, so the patch gets added.
		/// </summary>
		private static Func<XElement, XElement, bool> GetComparerByAttribute(string attributeName)
		{
			return (x, y) =>
				{
					return (
							   x.Attributes(attributeName).Any() && y.Attributes(attributeName).Any() &&
							   (
								   x.Attribute(attributeName).Value == y.Attribute(attributeName).Value
							   )
						   )
						   ;
				};
		}

		/// <summary>
		/// Logs the current and requested state of every feature and component for diagnosis; an
		/// exception is logged and the action still returns Success, so it never fails the install.
		/// </summary>
		[CustomAction]
		public static ActionResult DiagnosticCustomAction(Session session)
		{
			try
			{
				foreach (var fi in session.Features)
				{
					session.Log("FEATURE fi.Name=" + fi.Name + " fi.CurrentState=" + fi.CurrentState.ToString() +
							   " fi.RequestState=" + fi.RequestState.ToString());
				}
				foreach (var ci in session.Components)
				{
					session.Log("COMPONENT ci.Name=" + ci.Name + " ci.CurrentState=" + ci.CurrentState.ToString() +
								" ci.RequestState=" + ci.RequestState.ToString());
				}
			}
			catch (Exception e)
			{
				session.Log(e.ToString());
			}
			return ActionResult.Success;
		}

		/// <summary>
		/// CustomActionData holds ';'-separated values that PatchWebConfigInternal reads. Any
		/// exception, including a missing path or boolean text that cannot be parsed, is logged and
		/// returned as Failure.
		/// </summary>
		[CustomAction]
		public static ActionResult PatchWebConfig(Session session)
		{
			try
			{
				var customActionParameters = session["CustomActionData"].Split(';');
				return PatchWebConfigInternal(customActionParameters);
			}
			catch (Exception ex)
			{
				session.Log(string.Format("Failed to PatchWebConfig: {0}", ex));
				return ActionResult.Failure;
			}
		}

		/// <summary>
		/// Same wrapper as PatchWebConfig, for the agent config; only the first value, the file
		/// path, is read.
		/// </summary>
		[CustomAction]
		public static ActionResult PatchAgentConfig(Session session)
		{
			try
			{
				var customActionParameters = session["CustomActionData"].Split(';');
				return PatchAgentConfigInternal(customActionParameters);
			}
			catch (Exception ex)
			{
				session.Log(string.Format("Failed to PatchAgentConfig: {0}", ex));
				return ActionResult.Failure;
			}
		}

		/// <summary>
		/// Index 0 is the web.config path, and index 2 must be "true" or "false" for
		/// Convert.ToBoolean, since other text throws. A non-empty index 3 turns on the framework 4
		/// attributes; missing trailing entries count as false.
		/// </summary>
		public static ActionResult PatchWebConfigInternal(string[] customActionData)
		{
			var webConfigPath = customActionData[0];
			var registerJsonProtocol = customActionData.Length > 2 && Convert.ToBoolean(customActionData[2]);
			var isFramework4 = customActionData.Length > 3 && !string.IsNullOrEmpty(customActionData[3]);

			var webConfig = XDocument.Load(webConfigPath);

			// Without JSON registration the document is still loaded and saved back, but no edits
			// are made.
			if (registerJsonProtocol)
			{
				if (webConfig.Root == null)
				{
					throw new ApplicationException(Resources.PatchConfigs_PatchJsonSections_WebConfigCorruptedError);
				}

				// The JSON step needs system.serviceModel with services and service elements. If
				// any step throws, Save is never reached, so the file on disk stays untouched
				// rather than half patched.
				PatchLocationSections(webConfig);
				PatchHttpRuntimeSection(webConfig, isFramework4);
				PatchJsonSections(webConfig);

        PatchAssembliesSection(webConfig);
        PatchConfigSectionsSection(webConfig);

        // false selects the web site prefix ..\..\ for the data providers path.
        PatchArsSection(webConfig, false);
      }

			webConfig.Save(webConfigPath);
			return ActionResult.Success;
		}

		/// <summary>
		/// Appends the chosen section group to web.config under siteRoot. configSections is created
		/// as the root's first child when absent, because .NET requires it to come first. The group
		/// is added without a presence check, so two calls add it twice; an unknown enum value
		/// throws before anything is saved.
		/// </summary>
		internal static void RegisterConfigSection(string siteRoot, ConfigSection section)
		{
			var webConfigPath = Path.Combine(siteRoot, "web.config");
			var webConfig = XDocument.Load(webConfigPath);
			var configSections = webConfig.Root.Elements("configSections").FirstOrDefault();
			if (configSections == null)
			{
				configSections = new XElement("configSections");
				webConfig.Root.AddFirst(configSections);
			}

			switch (section)
			{
				case ConfigSection.WebExtensions:
					configSections.Add(WebExtensionsElement);
					break;
				case ConfigSection.ServiceModel:
					configSections.Add(ServiceModelElement);
					break;
				default:
					throw new ArgumentOutOfRangeException("section");
			}

			webConfig.Save(webConfigPath);
		}

    internal static void PatchAssembliesSection(XDocument webConfig)
    {
      // Each assembly reference under system.web/compilation/assemblies is added only when
      // absent, so references added earlier by hand are kept.
      var assembliesSection = EnsureSection(webConfig, "system.web", "compilation", "assemblies");
      foreach (var assemblyElement in AssembliesElement.Elements("add"))
      {
        PatchSection(assembliesSection, new XElement(assemblyElement), GetComparerByAttribute("assembly"));
      }
    }

    /// <summary>
    /// Ensures the parent path exists, then swaps the first child that has the same element name
    /// for section, or appends section when there is none; other children stay in place.
    /// </summary>
    private static void ReplaceSection(XDocument webConfig, XElement section, params string[] path)
    {
      var existingSection = EnsureSection(webConfig, path);

      var existingElement = existingSection.Element(section.Name);
      if (existingElement != null)
      {
        existingElement.ReplaceWith(section);
      }
      else
      {
        existingSection.Add(section);
      }
    }

    /// <summary>
    /// Walks from the root along path, following the first child of each name and creating it when
    /// absent, and returns the deepest element. A root holding only an empty system.web, with the
    /// path system.web, compilation, assemblies, gets compilation and then assemblies created
    /// beneath it. An empty path returns the root.
    /// </summary>
    private static XElement EnsureSection(XDocument webConfig, params string[] path)
    {
      var parentElement = webConfig.Root;
      foreach (var subsection in path)
      {
        var currentSection = parentElement.Element(subsection);
        if (currentSection == null)
        {
          currentSection = new XElement(subsection);
          parentElement.Add(currentSection);
        }
        parentElement = currentSection;
      }

      return parentElement;
    }

    /// <summary>
    /// Agent variant: only the section declaration and the data model settings are patched, using
    /// the one-level prefix ..\, and the file is always saved.
    /// </summary>
    public static ActionResult PatchAgentConfigInternal(string[] customActionData)
		{
			var agentConfigPath = customActionData[0];

			var agentConfig = XDocument.Load(agentConfigPath);

			PatchConfigSectionsSection(agentConfig);
			PatchArsSection(agentConfig, true);
			agentConfig.Save(agentConfigPath);

			return ActionResult.Success;
		}

		/// <summary>
		/// Adds elementToPatch to section only when neither section nor masterSection already has a
		/// same-named descendant that the comparer matches, so a group declared in the machine-wide
		/// config is not repeated.
		/// </summary>
		private static void PatchWebConfigUsingMachine(XContainer section, XContainer masterSection, XElement elementToPatch, Func<XElement, XElement, bool> comparer)
		{
			var elementsToPatch = elementToPatch.Name;

			var predicate = new Func<XElement, bool>(x => comparer(x, elementToPatch));

			if (IsSectionDefined(section, elementsToPatch, predicate))
				return;

			if (IsSectionDefined(masterSection, elementsToPatch, predicate))
				return;

			section.Add(elementToPatch);
		}

    /// <summary>
    /// Creates the attribute or overwrites its value, so an existing setting is replaced rather
    /// than kept.
    /// </summary>
    private static void PatchAttribute(XElement parent, string attributeName, string attributeValue)
    {
      var attribute = parent.Attribute(attributeName);
      if (attribute == null)
      {
        parent.Add(new XAttribute(attributeName, attributeValue));
      }
      else
      {
        attribute.Value = attributeValue;
      }
    }

    /// <summary>
    /// Appends elementToPatch unless a matching element of the same name exists anywhere below
    /// section. The search covers all descendants, not only direct children.
    /// </summary>
    private static void PatchSection(XContainer section, XElement elementToPatch, Func<XElement, XElement, bool> comparer)
		{
			var itemExists = IsSectionDefined(section, elementToPatch.Name, x => comparer(x, elementToPatch));

			if (itemExists)
				return;

			section.Add(elementToPatch);
		}

		/// <summary>
		/// Descendants searches the whole subtree in document order and stops at the first match.
		/// </summary>
		private static bool IsSectionDefined(XContainer section, XName name, Func<XElement, bool> predicate)
		{
			return section.Descendants(name).FirstOrDefault(predicate) != null;
		}

		/// <summary>
		/// Adds the JSON endpoint to the first service element only, then makes sure the endpoint
		/// behavior and binding it refers to by name exist. A missing services or service element
		/// causes a NullReferenceException, which PatchWebConfig logs as Failure.
		/// </summary>
		private static void PatchJsonSections(XDocument webConfig)
		{
			var serviceModelElement = webConfig.Root.Element("system.serviceModel");
			if (serviceModelElement == null)
			{
				throw new ApplicationException(Resources.PatchConfigs_PatchJsonSections_WebConfigCorruptedError);
			}

			var servicesElement = serviceModelElement.Element("services");
			var serviceElement = servicesElement.Element("service");
			PatchSection(serviceElement, JsonEndpointElement, GetComparerByAttribute("address"));

			ProcessServiceModelElement(serviceModelElement, "behaviors", "endpointBehaviors", "behavior", JsonBehaviorElement);
			ProcessServiceModelElement(serviceModelElement, "bindings", "webHttpBinding", "binding", JsonBindingElement);
		}

		/// <summary>
		/// Takes the first middleChild under firstChild. If one exists, only the finalChild item is
		/// added inside it, matched by name; otherwise the whole template wrapper is appended. With
		/// no webHttpBinding under bindings, for example, the full webHttpBinding block is added.
		/// firstChild itself must exist.
		/// </summary>
		private static void ProcessServiceModelElement(XContainer serviceModelElement, string firstChild, string middleChild, string finalChild, XContainer childToInsert)
		{
			var element = serviceModelElement.Element(firstChild).Elements(middleChild).FirstOrDefault();
			if (element != null)
			{
				PatchSection(element, childToInsert.Element(finalChild), GetComparerByAttribute("name"));
			}
			else
			{
				serviceModelElement.Element(firstChild).Add(childToInsert);
			}
		}

		/// <summary>
		/// Checks three levels in turn: configSections, then the section group matched by name,
		/// then the dataModel section. It adds the template for the first missing level and stops,
		/// and changes nothing when all three exist. AddFirst keeps configSections as the root's
		/// first child.
		/// </summary>
		private static void PatchConfigSectionsSection(XDocument config)
		{
			var csElement = config.Root.Elements("configSections").FirstOrDefault();
			if (csElement == null)
			{
				config.Root.AddFirst(ConfigSectionsSection);
				return;
			}

			var sgElement = csElement.Elements("sectionGroup").Where(
				  element =>
				  {
					  var attribute = element.Attribute("name");
					  return (attribute != null && attribute.Value == "quaveRen.server");
				  }
				  ).FirstOrDefault();
			if (sgElement == null)
			{
				csElement.Add(SectionGroupArsSection);
				return;
			}

			var dmElement = sgElement.Elements("section").Where(
				  element =>
				  {
					  var attribute = element.Attribute("name");
					  return (attribute != null && attribute.Value == "dataModel");
				  }
				  ).FirstOrDefault();
			if (dmElement == null)
			{
				sgElement.Add(DataModelSection);
				return;
			}

    }

		/// <summary>
		/// The prefix points LocationPath from the config file's folder up one level for the agent
		/// and two levels for the web site. Like PatchConfigSectionsSection, it adds the first
		/// missing level and returns, and an existing dataProviders keeps its LocationPath.
		/// </summary>
		private static void PatchArsSection(XDocument config, bool isAgent)
		{
      var rootPathPrefix = isAgent ? "..\\" : "..\\..\\";

			var arsElement = config.Root.Elements("quaveRen.server").FirstOrDefault();
			if (arsElement == null)
			{
				config.Root.Add(
								XElement.Parse(
											   string.Format(ArsSection, rootPathPrefix
											   )));
				return;
			}

			var arsDmElement = arsElement.Elements("dataModel").FirstOrDefault();
			if (arsDmElement == null)
			{
				arsElement.Add(
							   XElement.Parse(
											  string.Format(ArsDataModelSection, rootPathPrefix
											  )));
				return;
			}

			var arsDpElement = arsDmElement.Elements("dataProviders").FirstOrDefault();
			if (arsDpElement == null)
			{
				arsDmElement.Add(
								   XElement.Parse(
												  string.Format(ArsDataProvidersSection, rootPathPrefix
												  )));
			}

			// ToList takes a snapshot, so removing elements does not shift the indexes being
			// walked. Every dataProviders after the first is removed, so three become one.
			var providers = arsDmElement.Elements("dataProviders").ToList();
			if (providers.Count() > 1)
			{
				for (int i = 1; i < providers.Count(); ++i)
				{
					providers[i].Remove();
				}
			}
		}


    /// <summary>
    /// Adds each section group declaration to the web config's sections only when neither that
    /// config nor the machine config declares a group with the same name.
    /// </summary>
    private static void PatchSectionGroups(XContainer machineConfigSections, XContainer webConfigSections)
    {
      PatchWebConfigUsingMachine(webConfigSections, machineConfigSections, WebExtensionsElement,
                                  GetComparerByAttribute("name"));
      PatchWebConfigUsingMachine(webConfigSections, machineConfigSections, ServiceModelElement,
                                 GetComparerByAttribute("name"));

    }

		/// <summary>
		/// For each page, adds a location that allows anonymous users (?) and all users (*), unless
		/// a location with the same path exists anywhere in the file. allowOverride false stops
		/// lower-level configs from changing it.
		/// </summary>
		private static void PatchLocationSections(XDocument webConfig)
		{

			PatchSection(webConfig.Root, CreateLocationElement("PasswordRecovery.axd"), GetComparerByAttribute("path"));

			PatchSection(webConfig.Root, CreateLocationElement("PasswordRecovery.aspx"), GetComparerByAttribute("path"));
		}

		/// <summary>
		/// Makes sure system.web and httpRuntime exist, re-reading each one after adding it so the
		/// attributes land on the element that is now in the document.
		/// </summary>
		private static void PatchHttpRuntimeSection(XDocument webConfig, bool isFramework4)
		{
			var systemWebElement = webConfig.Root.Elements("system.web").FirstOrDefault();
			if (systemWebElement == null)
			{
				webConfig.Root.Add(HttpRuntimeUpperSection);
				systemWebElement = webConfig.Root.Elements("system.web").FirstOrDefault();
			}

			var httpRuntimeElement = systemWebElement.Elements("httpRuntime").FirstOrDefault();
			if (httpRuntimeElement == null)
			{
				systemWebElement.Add(HttpRuntimeSection);
				httpRuntimeElement = systemWebElement.Elements("httpRuntime").First();
			}

			// Request validation mode and relaxed URL mapping are written only for framework 4,
			// while request length and execution timeout are always written, overwriting existing
			// values.
			if (isFramework4)
			{
				PatchAttribute(httpRuntimeElement, HttpRequestValidationModeAttribute, HttpRequestValidationModeAttributeValue);
				PatchAttribute(httpRuntimeElement, HttpRelaxedUrlMappingAttribute, HttpRelaxedUrlMappingAttributeValue);
			}

			PatchAttribute(httpRuntimeElement, HttpMaxRequestLengthAttribute, HttpMaxRequestLengthAttributeValue);
			PatchAttribute(httpRuntimeElement, HttpExecutionTimeoutAttribute, HttpExecutionTimeoutAttributeValue);
		}

		/// <summary>
		/// Builds a fresh element on each call by inserting path into the template, and
		/// PatchLocationSections matches it against existing locations by its path attribute.
		/// </summary>
		private static XElement CreateLocationElement(string path)
		{
			return XElement.Parse(string.Format(@"
				<location path=""{0}"" allowOverride=""false"">
					<system.web>
						<authorization>
							<allow users=""?,*""/>
						</authorization>
					</system.web>
				</location>", path));
		}

    /// <summary>
    /// JSON endpoint for the report service; its bindingConfiguration and behaviorConfiguration
    /// must equal the binding and behavior names in the two templates below.
    /// </summary>
    private static readonly XElement JsonEndpointElement = XElement.Parse(@"
            <endpoint address=""json"" binding=""webHttpBinding"" 
            contract=""QuaveRen.Server.ReportServices.Servicing.IReportService"" 
            bindingConfiguration=""ReportServiceJsonBinding"" behaviorConfiguration=""JsonBehavior"" />");

		private static readonly XElement JsonBehaviorElement = XElement.Parse(@"
			<endpointBehaviors>
				<behavior name=""JsonBehavior"">
					<enableWebScript />
				</behavior>
			</endpointBehaviors>");

		private static readonly XElement JsonBindingElement = XElement.Parse(@"
			<webHttpBinding>
				<binding name=""ReportServiceJsonBinding"" maxReceivedMessageSize=""0x3000000"">
					<readerQuotas maxStringContentLength=""0x3000000"" />
					<security mode=""None"" />
				</binding>
			</webHttpBinding>");
	}
}
