/*
 * Grid pager template that renders one numbered entry per page: the current page as plain text and
 * every other page as a LinkButton raising the grid's "Page" command.
 */
using System.Web.UI;
using System.Web.UI.WebControls;

namespace QuaveRen.Server.Management.Controls
{
    internal class GridPagerTemplate: ITemplate
    {
        private readonly GridView _gridView;

        public GridPagerTemplate(GridView gridView)
        {
            _gridView = gridView;
        }

        public void InstantiateIn(Control container)
        {
            var panel = new Panel();
            // The loop runs over 1-based numbers while PageIndex is 0-based, which is why it
            // compares with i - 1. For example, with PageCount 3 and PageIndex 1, it renders links
            // 1 and 3 around the label 2.
            for (var i = 1; i < _gridView.PageCount + 1; i++)
            {
                if (_gridView.PageIndex == i - 1)
                {
                    panel.Controls.Add(new Label { Text = i.ToString() });

                }
                else
                {
                    // GridView reads a numeric "Page" argument as a 1-based page number, which
                    // matches i.
                    panel.Controls.Add(new LinkButton
                    {
                        Text = i.ToString(),
                        CommandName = "Page",
                        CommandArgument = i.ToString()
                    });
                }
            }
            container.Controls.Add(panel);
        }
     }
}
