/*
 * Gives designers of this library's web controls two helpers tied to the Visual Studio project
 * that hosts the control being designed: one checks whether a service proxy file exists, the other
 * writes one. Both take the ProjectItem from the designed control's site and derive a folder from
 * the containing project's FullName. Neither throws: exceptions are traced and reported as false.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Web.UI;
using System.Web.UI.Design;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using EnvDTE;

namespace QuaveRen.Server.ReportControls
{
	/// <summary>
	/// The base for all control designers.
	/// </summary>
	internal class ControlDesignerBase : ControlDesigner
	{
		#region protected

        /// <summary>
        /// Checks whether the service proxy file exists or not.
        /// </summary>
        /// <param name="servicePath">The path of the service proxy file.</param>
	    protected bool IsProxyFileCreated(string servicePath)
        {
            try
            {
                // The ProjectItem comes from the control's design-time site; when the site offers
                // none, the answer is simply false.
                var projectItem = ViewControl.Site.GetService(typeof(ProjectItem)) as ProjectItem;
                if (projectItem == null)
                    return false;
                var project = projectItem.ContainingProject;
                var parentDir = String.Empty;
                // FullName may name a folder, which is used as is, or a file, whose parent folder
                // is used. If it is neither, parentDir stays empty, and Path.Combine then leaves
                // servicePath relative to the current directory.
                if (Directory.Exists(project.FullName))
                    parentDir = project.FullName;
                else if (File.Exists(project.FullName))
                {
                    var parentDriInfo = Directory.GetParent(project.FullName);
                    if (parentDriInfo != null)
                        parentDir = parentDriInfo.FullName;
                }
                
                return File.Exists(Path.Combine(parentDir, servicePath));
            }
            catch (Exception ex)
            {
                // Any exception from the site, the project model or the file check is traced here
                // and ends as false below.
                System.Diagnostics.Trace.TraceError("Unable to check whether the service proxy file exists or not. Original error: {0}", ex);
            }

	        return false;
        }

	    /// <summary>
        /// Creates the service proxy file.
        /// </summary>
        /// <param name="servicePath">The path of the service proxy file.</param>
        /// <param name="serviceType">The service type.</param>
        /// <param name="serviceHostType">The service host's type.</param>
	    protected bool CreateServiceProxyFile(string servicePath, Type serviceType, Type serviceHostType)
        {
            try
            {
                var projectItem = ViewControl.Site.GetService(typeof(ProjectItem)) as ProjectItem;
                if (projectItem == null)
                    return false;
                var project = projectItem.ContainingProject;
                var parentDir = String.Empty;
                // Uses the same folder rules as IsProxyFileCreated, plus one more: when FullName
                // is neither a folder nor a file, the folder of the project item's document is
                // used.
                if (Directory.Exists(project.FullName))
                    parentDir = project.FullName;
                else if (File.Exists(project.FullName))
                {
                    var parentDriInfo = Directory.GetParent(project.FullName);
                    if (parentDriInfo != null)
                        parentDir = parentDriInfo.FullName;
                }
                else if (String.IsNullOrEmpty(parentDir) &&
                    File.Exists(projectItem.Document.FullName))
                {
                    var projectItemDirInfo = Directory.GetParent(projectItem.Document.FullName);
                    if (projectItemDirInfo != null)
                        parentDir = projectItemDirInfo.FullName;
                }
                // An unresolved folder stops here, so nothing is written relative to the current
                // directory.
                if (String.IsNullOrEmpty(parentDir))
                    return false;

                // File.CreateText replaces any existing file at this path.
                var defaultProxyFile = File.CreateText(Path.Combine(parentDir, servicePath));
                using (defaultProxyFile)
                {
                    // The file holds a single ServiceHost directive, with serviceType as Service
                    // and serviceHostType as Factory, each written with ToString.
                    defaultProxyFile.WriteLine(String.Format(
                        "<%@ ServiceHost \n\tService=\"{0}\" \n\tFactory=\"{1}\" %>",
                        serviceType, serviceHostType));
                }

                // Only web site projects are refreshed, so the new file appears in them; other
                // project kinds are left as they are.
                var webProject = project.Object as VsWebSite.VSWebSite;
                if (webProject != null)
                    webProject.Refresh();

                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("Unable add default service proxy. Original error: {0}", ex);
            }

            return false;
        }

		#endregion
	}
}
