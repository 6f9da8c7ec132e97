/*
 * Adapts a delegate to ITemplate, so each InstantiateIn call passes its container to the callback
 * given at construction.
 */
using System;
using System.Web.UI;
namespace QuaveRen.Server.Management.Controls
{
  internal class Template : ITemplate
  {
    private readonly Action<Control> _instantiateInCallback;

    public Template(Action<Control> instantiateInCallback)
    {
      if (instantiateInCallback == null) throw new ArgumentNullException("instantiateInCallback");

      _instantiateInCallback = instantiateInCallback;
    }

    public void InstantiateIn(Control container)
    {
      _instantiateInCallback(container);
    }
  }
}
