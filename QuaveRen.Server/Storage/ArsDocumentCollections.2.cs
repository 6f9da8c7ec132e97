/*
 * Extension methods that give an IDocumentSession one named accessor per stored document type, so
 * callers write session.Reports() instead of session.GetCollection<Report>(). Each accessor only
 * forwards to GetCollection<T>, so the collection returned depends solely on the type argument and
 * not on the method name. The storage updaters use these accessors too, for example
 * session.Roles() during tag migration on a root session.
 */
using QuaveRen.Server.Documents;
using TeslaDb.Common;

namespace QuaveRen.Server.Storage
{
    public static class ArsDocumentCollections
    {
        /// <summary>
        /// Role is written fully qualified, so this accessor is bound to the TeslaDb.Common type.
        /// </summary>
        public static IDocumentCollection<TeslaDb.Common.Role> Roles(this IDocumentSession session)
        {
            return session.GetCollection<TeslaDb.Common.Role>();
        }

        public static IDocumentCollection<User> Users(this IDocumentSession session)
        {
            return session.GetCollection<User>();
        }

        public static IDocumentCollection<Report> Reports(this IDocumentSession session)
        {
            return session.GetCollection<Report>();
        }

        public static IDocumentCollection<Model> Models(this IDocumentSession session)
        {
            return session.GetCollection<Model>();
        }

        public static IDocumentCollection<ModelDraft> ModelDrafts(this IDocumentSession session)
        {
            return session.GetCollection<ModelDraft>();
        }

        public static IDocumentCollection<Theme> Themes(this IDocumentSession session)
        {
            return session.GetCollection<Theme>();
        }

        /// <summary>
        /// The method name differs from the document type here: Styles returns the ReportStyle
        /// collection, not the StyleSheet one that StyleSheets returns.
        /// </summary>
        public static IDocumentCollection<ReportStyle> Styles(this IDocumentSession session)
        {
            return session.GetCollection<ReportStyle>();
        }

        public static IDocumentCollection<Resource> Resources(this IDocumentSession session)
        {
            return session.GetCollection<Resource>();
        }

        public static IDocumentCollection<ScheduleTemplate> ScheduleTemplates(this IDocumentSession session)
        {
            return session.GetCollection<ScheduleTemplate>();
        }

        public static IDocumentCollection<Tag> Tags(this IDocumentSession session)
        {
            return session.GetCollection<Tag>();
        }

        /// <summary>
        /// The "Shared" prefix exists only in the accessor names; the collections are resolved
        /// purely by the DataSource and DataSet types.
        /// </summary>
        public static IDocumentCollection<DataSource> SharedDataSources(this IDocumentSession session)
        {
            return session.GetCollection<DataSource>();
        }

        public static IDocumentCollection<DataSet> SharedDataSets(this IDocumentSession session)
        {
            return session.GetCollection<DataSet>();
        }

        public static IDocumentCollection<ReportSchedule> ReportSchedules(this IDocumentSession session)
        {
            return session.GetCollection<ReportSchedule>();
        }

        public static IDocumentCollection<DocumentTag> DocumentTags(this IDocumentSession session)
        {
            return session.GetCollection<DocumentTag>();
        }

        public static IDocumentCollection<StyleSheet> StyleSheets(this IDocumentSession session)
        {
            return session.GetCollection<StyleSheet>();
        }

        public static IDocumentCollection<Image> Images(this IDocumentSession session)
        {
            return session.GetCollection<Image>();
        }
    }
}
