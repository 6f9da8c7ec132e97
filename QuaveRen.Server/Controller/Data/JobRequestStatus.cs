/*
 * States of a job request: Queued (0) or Cancelled (1).
 */
using Newtonsoft.Json;

namespace QuaveRen.Server.Controller.Data
{
    internal enum JobRequestStatus
    {
        Queued,
        Cancelled
    }
}
