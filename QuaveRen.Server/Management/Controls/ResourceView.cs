using System;
using System.Web.UI.WebControls;
using QuaveRen.Server.Management.Data;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Documents;
using TeslaDb.Common;
using Image = System.Web.UI.WebControls.Image;

namespace QuaveRen.Server.Management.Controls
{
    /// <summary>
    /// Non-generic base that holds the Command type shared by the resource views.
    /// </summary>
    public abstract class ResourceView : System.Web.UI.Control
    {
        #region Type Declarations

        /// <summary>
        /// Represents user command.
        /// </summary>
        public sealed class Command
        {
            private readonly string _name;
            private readonly string _description;
            private readonly string _navigateUrl;
            private readonly string _navigateUrlTarget;

            /// <summary>
            /// Initializes a new instance of the <see cref="Command"/> class
            /// with the specified <paramref name="name"/> and <paramref name="navigateUrl"/>.
            /// </summary>
            /// <param name="name">Command name.</param>
            /// <param name="navigateUrl">Command URL.</param>
            /// <remarks>
            /// Command description is empty.
            /// </remarks>
            public Command(string name, string navigateUrl)
                : this(name, string.Empty, navigateUrl)
            {
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="Command"/> class
            /// with the specified <paramref name="name"/>,
            /// <paramref name="description"/> and <paramref name="navigateUrl"/>.
            /// </summary>
            /// <param name="name">Command name.</param>
            /// <param name="description"> Command description.</param>
            /// <param name="navigateUrl">Command URL.</param>
            /// <remarks>
            /// <see cref="NavigateUrlTarget"/> is empty.
            /// </remarks>
            public Command(string name, string description, string navigateUrl)
                : this(name, string.Empty, navigateUrl, string.Empty)
            {
                _name = name;
                _description = description;
                _navigateUrl = navigateUrl;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="Command"/> class
            /// with the specified <paramref name="name"/>,
            /// <paramref name="description"/>, <paramref name="navigateUrl"/>
            /// and <paramref name="navigateUrlTarget"/>.
            /// </summary>
            /// <param name="name">Command name.</param>
            /// <param name="description"> Command description.</param>
            /// <param name="navigateUrl">Command URL.</param>
            /// <param name="navigateUrlTarget">Window or frame that displays
            /// the contents of navigateUrl.</param>
            public Command(string name, string description, string navigateUrl, string navigateUrlTarget)
            {
                // An empty or null name or URL is rejected, so every command always renders a
                // visible, clickable link.
                if (string.IsNullOrEmpty(name))
                {
                    throw new ArgumentNullException("name");
                }
                if (string.IsNullOrEmpty(navigateUrl))
                {
                    throw new ArgumentNullException("navigateUrl");
                }

                _name = name;
                _description = description;
                _navigateUrl = navigateUrl;
                _navigateUrlTarget = navigateUrlTarget;
            }

            /// <summary>
            /// Command name.
            /// </summary>
            public string Name
            {
                get
                {
                    return _name;
                }
            }

            /// <summary>
            /// Command description.
            /// </summary>
            public string Description
            {
                get
                {
                    return _description;
                }
            }

            /// <summary>
            /// URL to link to when the command is clicked.
            /// </summary>
            public string NavigateUrl
            {
                get
                {
                    return _navigateUrl;
                }
            }

            /// <summary>
            /// Window or frame that displays the contents of <see cref="NavigateUrl"/>.
            /// </summary>
            public string NavigateUrlTarget
            {
                get
                {
                    return _navigateUrlTarget;
                }
            }
        }
        #endregion

    }
}
