/*
 * Extension helpers for data binding inside templates and for building labels, links and groups of
 * child controls quickly.
 */
using System.Globalization;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace QuaveRen.Server.Management.Controls
{
    internal static class ControlExtensions
    {
        /// <summary>
        /// The data item is looked up on the naming container, so this works for controls inside a
        /// templated item. The cast throws if that item is not a T.
        /// </summary>
        public static T GetDataItem<T>(this Control source) => (T)DataBinder.GetDataItem(source.NamingContainer);
        
        public static T Eval<T>(this Control source, string expression)
        {
            var container = source.GetDataItem<object>();
            // ChangeType converts with the current culture. For example, "1,5" becomes 1.5 when
            // the culture uses a comma as the decimal separator.
            return (T)System.Convert.ChangeType(DataBinder.Eval(container, expression), typeof(T), CultureInfo.CurrentCulture);
        }

        public static Label AsLabel(this string text) => new Label { Text = text };
        public static HyperLink AsLink(this string text, string url) => new HyperLink { Text = text, NavigateUrl = url };

        public static void AddRange(this ControlCollection collection, params Control[] controls)
        {
            // Controls are added in array order, and each one goes through the collection's normal
            // Add.
            System.Array.ForEach(controls, collection.Add);
        }
    }
}
