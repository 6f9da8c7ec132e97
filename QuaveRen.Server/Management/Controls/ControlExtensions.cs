/*
 * Extension helpers for Web Forms controls: they read the data item bound to a control's naming
 * container, convert evaluated fields of it, wrap strings as labels or links, and add several
 * controls at once.
 */
using System;
using System.Globalization;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace QuaveRen.Server.Management.Controls
{
    internal static class ControlExtensions
    {
        public static T GetDataItem<T>(this Control source)
        {
            return (T)DataBinder.GetDataItem(source.NamingContainer);
        }

        public static T Eval<T>(this Control source, string expression)
        {
            // Converts using the current culture; a null evaluation result requested as a value
            // type makes ChangeType throw.
            return (T)Convert.ChangeType(
                DataBinder.Eval(GetDataItem<object>(source), expression), 
                typeof(T),
                CultureInfo.CurrentCulture);
        }

        public static Label AsLabel(this string text)
        {
            return new Label() { Text = text };
        }

        public static HyperLink AsLink(this string text, string url)
        {
            return new HyperLink() { Text = text, NavigateUrl = url };
        }

        public static void AddRange(this ControlCollection collection, params Control[] controls) 
        {
            Array.ForEach(controls, collection.Add);
        }
    }    
}
