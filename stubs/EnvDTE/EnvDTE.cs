// Stand-in for Visual Studio's automation interfaces (EnvDTE and VsWebSite), which only Visual
// Studio implements: the members the report controls' design-time designers call
// (QuaveRen.Server.ReportControls.ControlDesignerBase). Outside Visual Studio no designer host
// offers a ProjectItem, so the designers find none and write no proxy file.
namespace EnvDTE
{
    /// <summary>An item of a Visual Studio project, e.g. the page being designed.</summary>
    public interface ProjectItem
    {
        Project ContainingProject { get; }

        Document Document { get; }
    }

    /// <summary>A Visual Studio project.</summary>
    public interface Project
    {
        /// <summary>The path of the project file or, for a web site, of its folder.</summary>
        string FullName { get; }

        /// <summary>The project's language-specific object (a VsWebSite.VSWebSite for a web site).</summary>
        object Object { get; }
    }

    /// <summary>A document open in Visual Studio.</summary>
    public interface Document
    {
        string FullName { get; }
    }
}

namespace VsWebSite
{
    /// <summary>A web site project of Visual Studio.</summary>
    public interface VSWebSite
    {
        /// <summary>Reloads the site's files into the project.</summary>
        void Refresh();
    }
}
