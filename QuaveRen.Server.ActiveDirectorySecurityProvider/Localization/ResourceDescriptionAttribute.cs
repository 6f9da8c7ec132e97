/*
 * Lets a property description come from the resource table: the key is checked for null once, and
 * each read of Description looks it up through SR.ResourceManager, which uses the current UI
 * culture and gives null for an unknown key.
 */
using System;
using System.ComponentModel;
using System.Text;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Localization
{
  internal class ResourceDescriptionAttribute : DescriptionAttribute
  {
    private readonly string _resourceKey;

    public ResourceDescriptionAttribute(string resourceKey)
    {
      if (resourceKey == null)
      {
        throw new ArgumentNullException("resourceKey");
      }
      _resourceKey = resourceKey;
    }

    public override string Description
    {
      get
      {
        return SR.ResourceManager.GetString(_resourceKey);
      }
    }
  }
}
