/*
 * Renders a 'new shared policy template' entry whose icon image and create link are taken from the
 * SharedPolicyTemplateList passed in. The constructor rejects a null list, so the template can
 * always read from it.
 */
namespace QuaveRen.Server.Management.Controls
{
  using System;
  using System.Web.UI;
  using System.Web.UI.WebControls;

  public class NewSharedPolicyTemplate : TemplatedControl
  {
    private readonly SharedPolicyTemplateList _scharedPolicyTemplateList;

    public NewSharedPolicyTemplate(SharedPolicyTemplateList scharedPolicyTemplateList)
    {
      if (scharedPolicyTemplateList == null)
      {
        throw new ArgumentNullException("scharedPolicyTemplateList");
      }

      _scharedPolicyTemplateList = scharedPolicyTemplateList;
    }

    protected override ITemplate GetDefaultTemplate()
    {
      return new UserTemplate(Resources.EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.NewSharedPolicyTemplate.ascx"));
    }

    protected override void InitializeTemplate()
    {
      // Skipped when the control is not on a page or during a callback, so the image and link are
      // filled only on full page requests.
      if (Page == null || Page.IsCallback) return;

      With<Image>("_iconNew", x => x.ImageUrl = _scharedPolicyTemplateList.NewSharedPolicyTemplateIconUrl);
      With<HyperLink>("_create", x => x.NavigateUrl = _scharedPolicyTemplateList.NewSharedPolicyTemplateEditorUrl);
    }
  }
}
