/*
 * A base for composite controls whose markup comes from a template. The template is TemplatePath's
 * file if set and present, else the subclass's default. It is cached application-wide in
 * HostingEnvironment.Cache under the path or, for the default, the control's type name.
 * CreateChildControls instantiates it into a TemplateContainer, adds the container, then calls
 * InitializeTemplate, where subclasses reach template controls by id through the With helpers.
 * Container is null until CreateChildControls has run, so the instance With helpers must only be
 * used from then on.
 */
using System;
using System.ComponentModel;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace QuaveRen.Server.Management.Controls
{
    public abstract class TemplatedControl : CompositeControl
    {
        /// <summary>
        /// Resolved lazily on first use of Template and then held for this instance's lifetime.
        /// </summary>
        private ITemplate _template;
        private TemplateContainer _container;

        public string TemplatePath
        {
            get
            {
                // Stored in ViewState so it survives postbacks; unset reads as empty, which
                // selects the default template.
                return (ViewState["TemplatePath"] as string) ?? string.Empty;
            }
            set
            {
                ViewState["TemplatePath"] = value;
            }
        }

        protected ITemplate Template
        {
            get
            {
                // Once resolved, later changes to TemplatePath do not affect this instance.
                return _template ?? (_template = GetTemplate(TemplatePath));
            }
        }

        protected TemplateContainer Container
        {
            get
            {
                return _container;
            }
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            // The template is instantiated into the container before InitializeTemplate runs, so
            // the hook can find its controls.
            _container = new TemplateContainer();
            Template.InstantiateIn(_container);
            Controls.Add(_container);
            InitializeTemplate();
        }

        protected virtual void InitializeTemplate()
        {
        }

        protected string GetResourceUrl(string resourceKey)
        {
            // The URL is relative, so the browser resolves it against the current page's folder.
            return string.Format("GetResource.axd?key={0}", resourceKey);
        }

        /// <summary>
        /// Returns default(TResult) when no matching control exists, e.g. null for references or 0
        /// for int.
        /// </summary>
        protected TResult With<TControl, TResult>(string id, Func<TControl, TResult> func) where TControl : class
        {
            if (func == null)
            {
                throw new ArgumentNullException("func");
            }
            var control = Container.FindControl<TControl>(id);
            return control != null ? func(control) : default(TResult);
        }

        protected void With<TControl>(string id, Action<TControl> action) where TControl : Control
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            // A missing control skips the action silently.
            var control = Container.FindControl<TControl>(id);
            if (control != null)
            {
                action(control);
            }
        }

        protected static void With<TControl>(Control container, string id, Action<TControl> action) where TControl : Control
        {
            // The as cast makes a control of the wrong type behave like a missing one.
            var control = container.FindControl(id) as TControl;
            if (control != null)
            {
                action(control);
            }
        }

        private ITemplate GetTemplate(string virtualPath)
        {
            bool useDefaultTemplate = string.IsNullOrEmpty(virtualPath);
            // For the default template the key is the concrete type's full name, e.g.
            // "QuaveRen.Server.Management.Controls.AdminMaster", so each subclass caches its own.
            string cacheKey = useDefaultTemplate ? GetType().FullName : virtualPath;
            var template = (ITemplate)HostingEnvironment.Cache[cacheKey];
            if (template == null)
            {
                // A set path whose file does not exist falls back to the default template, cached
                // under that path, so a file added later is not picked up while the entry stays
                // cached.
                if (!useDefaultTemplate && HostingEnvironment.VirtualPathProvider.FileExists(virtualPath))
                {
                    template = new UserTemplate(virtualPath);
                }
                else
                {
                    template = GetDefaultTemplate();
                }
                // The cache is shared by all requests, so every control with the same key reuses
                // this single template object.
                HostingEnvironment.Cache[cacheKey] = template;
            }
            return template;
        }

        /// <summary>
        /// Subclasses supply the template used when no usable TemplatePath is given.
        /// </summary>
        protected abstract ITemplate GetDefaultTemplate();
    }
}
