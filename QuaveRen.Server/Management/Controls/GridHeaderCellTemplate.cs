/*
 * Builds the controls for one sortable grid column header, and each button raises a Sort command
 * naming the column and a direction. The constructors check and store four strings once.
 * InstantiateIn then adds a new label and two image buttons to every container it is given.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace QuaveRen.Server.Management.Controls
{
    /// <summary>
    /// This is a sortable header: a label followed by descending and ascending image buttons.
    /// </summary>
    internal class GridHeaderCellTemplate : ITemplate
    {
        private readonly string _label;
        /// <summary>
        /// Identifies the sort column and is the prefix of both buttons' command arguments.
        /// </summary>
        private readonly string _expression;
        private readonly string _ascendingImage;
        private readonly string _descendingImage;

        #region Constructors
        /// <summary>
        /// The expression doubles as the visible label.
        /// </summary>
        public GridHeaderCellTemplate(string expression, string ascendingImage, string descendingImage)
            : this(expression, expression, ascendingImage, descendingImage)
        { }

        /// <summary>
        /// A null or empty argument throws ArgumentNullException. The checks run in parameter
        /// order, so the first bad argument is the one reported, and every field is non-empty after
        /// construction.
        /// </summary>
        public GridHeaderCellTemplate(string label, string expression, string ascendingImage, string descendingImage)
        {
            if (string.IsNullOrEmpty(label))
            {
                throw new ArgumentNullException("label");
            }
            if (string.IsNullOrEmpty(expression))
            {
                throw new ArgumentNullException("expression");
            }
            if (string.IsNullOrEmpty(ascendingImage))
            {
                throw new ArgumentNullException("ascendingImage");
            }
            if (string.IsNullOrEmpty(descendingImage))
            {
                throw new ArgumentNullException("descendingImage");
            }
            _label = label;
            _expression = expression;
            _ascendingImage = ascendingImage;
            _descendingImage = descendingImage;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Each call creates new control instances, so one template can fill many header cells.
        /// </summary>
        public void InstantiateIn(Control container)
        {
            container.Controls.Add(
                new Label
                {
                    Text = _label
                });
            // The argument is formatted as "<expression>;<direction>", e.g. "Name;Descending". The
            // code handling Sort has to split it on ';'.
            container.Controls.Add(
                new ImageButton
                {
                    CommandName = "Sort",
                    CommandArgument = _expression + ";" + SortDirection.Descending,
                    ImageUrl = _descendingImage
                });
            // This button uses the same command name as the descending one. Only the direction
            // suffix, as in "Name;Ascending", tells the two apart.
            container.Controls.Add(
                new ImageButton 
                { 
                    CommandName = "Sort", 
                    CommandArgument = _expression + ";" + SortDirection.Ascending,
                    ImageUrl = _ascendingImage
                });
        }
        #endregion
    }
}
