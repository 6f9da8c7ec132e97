using System;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace QuaveRen.Server.Management.Controls
{
	/// <summary>
	/// Partial implementation of template container pattern.
	/// </summary>
	public abstract class TemplatedControl : CompositeControl
	{
		ITemplate _template;
		TemplateContainer _container;

		/// <summary>
		/// Gets the default template of this control.
		/// </summary>
		/// <returns>Default template.</returns>
		protected abstract ITemplate GetDefaultTemplate();

		/// <summary>
		/// Gets or sets path to user defined template.
		/// </summary>
		public string TemplatePath
		{
			get { return (string)ViewState["TemplatePath"] ?? string.Empty; }
			set { ViewState["TemplatePath"] = value; }
		}

		/// <summary>
		/// Used template.
		/// </summary>
		protected ITemplate Template
		{
			// Resolved once per control instance; GetTemplate also shares the template across
			// requests through HttpRuntime.Cache.
			get { return _template ?? (_template = GetTemplate(TemplatePath)); }
		}

		/// <summary>
		/// Container, that wraps the template.
		/// </summary>
		protected TemplateContainer Container
		{
			// Null until CreateChildControls runs, so the With overloads that search Container
			// need child controls to exist first.
			get { return _container; }
		}

		/// <summary>
		/// Initialize template container and instantiate template in it.
		/// </summary>
		protected override void CreateChildControls()
		{
			base.CreateChildControls();
			_container = new TemplateContainer();
			// The template is instantiated before InitializeTemplate runs, so overrides can
			// already find template controls through Container.
			Template.InstantiateIn(_container);
			Controls.Add(_container);
			InitializeTemplate();
		}

		/// <summary>
		/// Initialize template container object.
		/// </summary>
		protected virtual void InitializeTemplate() { }

		/// <summary>
		/// Get URL to resource by it's key.
		/// </summary>
		protected string GetResourceUrl(string resourceKey)
		{
			return "GetResource.axd?key=" + resourceKey;
		}

		/// <summary>
		/// Searches for a control in template container 
		/// with the result specified by type and ID and invokes the delegate.
		/// </summary>
		/// <typeparam name="TControl">Returned type of founded control.</typeparam>
		/// <typeparam name="TResult">The type of operation result.</typeparam>
		/// <param name="id">ID of founded control in the template container.</param>
		/// <param name="func">The action to be executed with the founded control.</param>
		/// <returns>Result of the operation.</returns>
		protected TResult With<TControl, TResult>(string id, Func<TControl, TResult> func) where TControl : class
		{
			if (func == null)
			{
				throw new ArgumentNullException("func");
			}
			var control = Container.FindControl<TControl>(id);
			// A missing control, or one of another type, yields default(TResult), e.g. null or
			// false, and func is not called.
			return control != null ? func(control) : default(TResult);
		}

		/// <summary>
		/// Searches for a control in template container with the specified type and ID and invokes the delegate.
		/// </summary>
		/// <typeparam name="TControl">Required type of founded control.</typeparam>
		/// <param name="id">ID of founded control in the template container.</param>
		/// <param name="action">The action to be executed with the founded control.</param>
		protected void With<TControl>(string id, Action<TControl> action) where TControl : Control
		{
			if (action == null)
			{
				throw new ArgumentNullException("action");
			}
			var control = Container.FindControl<TControl>(id);
			if (control != null)
			{
				action(control);
			}
		}

		/// <summary>
		/// Searches for a control in a specified container 
		/// with the specified type and ID and invokes the delegate.
		/// </summary>
		/// <typeparam name="TControl">Required type of founded control.</typeparam>
		/// <param name="container">The container in which the search takes place.</param>
		/// <param name="id">ID of founded control in the container.</param>
		/// <param name="action">The action to be executed with the founded control.</param>
		protected static void With<TControl>(Control container, string id, Action<TControl> action) where TControl : Control
		{
			// A control of another type counts as not found, and the action is skipped.
			var control = container.FindControl(id) as TControl;
			if (control != null)
			{
				action(control);
			}
		}

		ITemplate GetTemplate(string virtualPath)
		{
			var isDefaultTemplate = string.IsNullOrEmpty(virtualPath);
			// The default template is keyed by the concrete type's full name and a user template
			// by its virtual path, so controls with the same TemplatePath share one cached
			// template.
			var cacheKey = isDefaultTemplate ? GetType().FullName : virtualPath;
			var template = (ITemplate)HttpRuntime.Cache[cacheKey];
			if (template == null)
			{
				// A path that does not exist falls back to the default template, which is then
				// cached under that path.
				if (!isDefaultTemplate && HostingEnvironment.VirtualPathProvider.FileExists(virtualPath))
				{
					template = new UserTemplate(virtualPath);
				}
				else
				{
					template = GetDefaultTemplate();
				}
				HttpRuntime.Cache[cacheKey] = template;
			}
			return template;
		}
	}
}
