using QuaveRen.Server.Extensibility;

namespace QuaveRen.Server.Documents
{
    /// <summary>
    /// A shared template schedules are made from; its content is the template data.
    /// </summary>
    public sealed class ScheduleTemplate : Document
    {
    }
}
