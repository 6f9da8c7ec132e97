using Owin;
using Owin.Routing;

namespace QuaveRen.Server.Storage.Rest
{
    internal static partial class RestImpl
    {
        /// <summary>The themes route: docs/themes/default makes the theme {"id"} of the body the default one (RestImpl.DocumentHandlers SaveTheme).</summary>
        public static IAppBuilder UseThemesApi(this IAppBuilder app)
        {
            app.Route("docs/themes/default")
                .Put(SaveTheme)
                .Post(SaveTheme);
            return app;
        }
    }
}
