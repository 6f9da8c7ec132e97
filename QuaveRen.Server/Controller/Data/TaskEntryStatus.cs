/*
 * Byte-sized task statuses with explicit gaps: Pending 0, Executing 1, Accepted 3, Aborted 5,
 * Accomplished 6, Cancelled 7, Failed 9.
 */
using System.Data.Entity.ModelConfiguration;
using System.Web.Services.Description;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Controller.Data
{
    internal enum TaskEntryStatus : byte
    {
        Pending,
        Executing,
        Accepted = 3,
        Aborted = 5,
        Accomplished,
        Cancelled,
        Failed = 9,
    }
}
