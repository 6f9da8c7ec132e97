using System.Linq;
using QuaveRen.Server.Documents;
using TeslaDb.Common;

namespace QuaveRen.Server.Storage
{
  /// <summary>
  /// Provides convenient access to the document collections that are made available 
  /// by QuaveRen Server.
  /// </summary>
  /// <remarks>
  /// The intent of this class's purpose is to make these collections appear as dynamic 
  /// members of the session. That way intellisense can be used to easily discover the 
  /// available document collections. The goal here is to make the following types of 
  /// queries easy to write:
  /// <list type="bullet">
  /// <item>
  /// var query = from user in session.Users() where user.UserName == userName select user;
  /// </item>
  /// </list>
  /// </remarks>
  public static class ArsDocumentCollections
  {
    /// <summary>
    /// Gets the collection of roles.
    /// </summary>
    /// <param name="session">The session from which the roles will be obtained.</param>
    /// <returns>The roles.</returns>
    public static IDocumentCollection<Role> Roles(this IDocumentSession session)
    { return session.GetCollection<Role>(); }

    /// <summary>
    /// Gets the collection of users.
    /// </summary>
    /// <param name="session">The session from which the users will be obtained.</param>
    /// <returns>The users.</returns>
    public static IDocumentCollection<User> Users(this IDocumentSession session)
    { return session.GetCollection<User>(); }

    /// <summary>
    /// Each call asks the session for the collection again; nothing is cached in this class.
    /// </summary>
    public static IDocumentCollection<Report> Reports(this IDocumentSession session)
    { return session.GetCollection<Report>(); }

    public static IDocumentCollection<Model> Models(this IDocumentSession session)
    { return session.GetCollection<Model>(); }

    public static IDocumentCollection<ModelDraft> ModelDrafts(this IDocumentSession session)
    { return session.GetCollection<ModelDraft>(); }

    public static IDocumentCollection<Theme> Themes(this IDocumentSession session)
    { return session.GetCollection<Theme>(); }

    /// <summary>
    /// Styles yields ReportStyle documents; style sheets are a separate collection reached through
    /// StyleSheets.
    /// </summary>
    public static IDocumentCollection<ReportStyle> Styles(this IDocumentSession session)
    { return session.GetCollection<ReportStyle>(); }

    public static IDocumentCollection<Resource> Resources(this IDocumentSession session)
    { return session.GetCollection<Resource>(); }

    public static IDocumentCollection<ScheduleTemplate> ScheduleTemplates(this IDocumentSession session)
    { return session.GetCollection<ScheduleTemplate>(); }

    public static IDocumentCollection<Tag> Tags(this IDocumentSession session)
    { return session.GetCollection<Tag>(); }

    /// <summary>
    /// The collection is chosen by the element type alone, so the shared name maps to plain
    /// DataSource documents.
    /// </summary>
    public static IDocumentCollection<DataSource> SharedDataSources(this IDocumentSession session)
    { return session.GetCollection<DataSource>(); }

    /// <summary>
    /// Likewise, shared data sets are the DataSet collection.
    /// </summary>
    public static IDocumentCollection<DataSet> SharedDataSets(this IDocumentSession session)
    { return session.GetCollection<DataSet>(); }

    public static IDocumentCollection<ReportSchedule> ReportSchedules(this IDocumentSession session)
    { return session.GetCollection<ReportSchedule>(); }

    /// <summary>
    /// DocumentTag is its own collection, separate from the Tag collection read through Tags.
    /// </summary>
    public static IDocumentCollection<DocumentTag> DocumentTags(this IDocumentSession session)
    { return session.GetCollection<DocumentTag>(); }

    public static IDocumentCollection<StyleSheet> StyleSheets(this IDocumentSession session)
    { return session.GetCollection<StyleSheet>(); }

    public static IDocumentCollection<Image> Images(this IDocumentSession session)
    { return session.GetCollection<Image>(); }

    /// <summary>
    /// Unlike the other members, this returns one envelope rather than a collection. It scans the
    /// UiSetting collection and takes the first document. It returns null when none is stored,
    /// ignores any further documents, and repeats the scan on every call.
    /// </summary>
    public static IDocumentEnvelope<UiSetting> UiSettings(this IDocumentSession session)
    { return session.GetCollection<UiSetting>().Scan().FirstOrDefault(); }

    public static IDocumentCollection<Printer> Printers(this IDocumentSession session)
    { return session.GetCollection<Printer>(); }

    public static IDocumentCollection<SharedPolicyTemplate> SharedPolicyTemplates(this IDocumentSession session)
    { return session.GetCollection<SharedPolicyTemplate>(); }

    public static IDocumentCollection<TemporaryDocument> TemporaryDocuments(this IDocumentSession session)
    { return session.GetCollection<TemporaryDocument>(); }
  }
}
