using System;
using System.ComponentModel;
using System.Web.UI;

namespace QuaveRen.Server.Management.Controls
{
    /// <summary>
    /// Provides an instantiation of specified template.
    /// </summary>
    internal class Template : ITemplate
    {
        private readonly Action<Control> _instantiateInCallback;

        /// <summary>
        /// Initializes a new instance of the <see cref="Template"/> class using the  
        /// specified delegate.
        /// </summary>
        /// <param name="instantiateInCallback">The delegate that represents a callback method for template instantiation in a controls collection of the specified container.</param>
        public Template(Action<Control> instantiateInCallback)
        {
            // Checked here so InstantiateIn never invokes a null delegate.
            if (instantiateInCallback == null)
                throw new ArgumentNullException("instantiateInCallback");
            _instantiateInCallback = instantiateInCallback;
        }

        /// <summary>
        /// Instantiates template in controls collection of the specified container.
        /// </summary>
        /// <param name="container">The control into which a template is instantiated.</param>
        public void InstantiateIn(Control container)
        {
            // Lets code supply an ITemplate from a delegate instead of markup. The callback adds
            // its controls to container.
            _instantiateInCallback(container);
        }
    }

    /// <summary>
    /// Provides an instantiation of specified template.
    /// </summary>
    [ToolboxItem(false)]
    public sealed class TemplateContainer : Control, INamingContainer
    {
        /// <summary>
        /// Retrieves a specified server control from within named container.
        /// </summary>
        /// <param name="id">The identifier for a control to search for.</param>
        /// <typeparam name="TControl">The required type of control.</typeparam>
        /// <returns>If found, returns the requested server control; otherwise, returns an null reference.</returns>
        public TControl FindControl<TControl>(string id) where TControl : class
        {
            Control control = this;
            // A lone UserControl child is its own naming container, so the search starts inside
            // it. A missing control, or one of another type, yields null.
            if (Controls.Count == 1 && Controls[0] is UserControl)
                control = Controls[0];
            return control.FindControl(id) as TControl;
        }
    }
}
