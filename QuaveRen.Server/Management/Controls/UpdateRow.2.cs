using System;
using System.IO;
using System.Web.UI;
namespace QuaveRen.Server.Management.Controls
{
  /// <summary>
  /// Partial rendering container provides special task to be able to put it into tbody
  /// </summary>
  public class UpdateRow : UpdatePanel
  {
    private bool _rendered;

    /// <summary>
    /// Renders update panel contents.
    /// </summary>
    /// <param name="writer">Html writer.</param>
    protected override void RenderChildren(HtmlTextWriter writer)
    {
      if (IsInPartialRendering)
      {
        // During a partial update, contents are rendered only once, so a second call in the same
        // request writes nothing.
        if (_rendered)
          return;

        base.RenderChildren(writer);
      }
      else
      {
        // On a full render the outer div or span becomes a tr, so the panel can sit inside a
        // tbody.
        base.RenderChildren(new UpdatePanelTagReplaceWriter(writer));
      }

      _rendered = true;
    }

    private class UpdatePanelTagReplaceWriter : HtmlTextWriter
    {
      public UpdatePanelTagReplaceWriter(TextWriter writer) : base(writer)
      {
      }

      private bool _tagReplaced;

      public override void RenderBeginTag(HtmlTextWriterTag tagKey)
      {
        // Only the first div or span, which is the panel's wrapper, is replaced; inner tags are
        // left as they are.
        if (!_tagReplaced)
        {
          if (tagKey == HtmlTextWriterTag.Div || tagKey == HtmlTextWriterTag.Span)
          {
            tagKey = HtmlTextWriterTag.Tr;
            _tagReplaced = true;
          }
        }

        base.RenderBeginTag(tagKey);
      }
    }
  }
}
