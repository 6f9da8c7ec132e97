/*
 * Plain mutable holder for an array of distribution methods, exposed through IDistribution.
 */
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Implementation
{
    public class Distribution : IDistribution
    {
        public DistributionMethod[] Methods { get; set; }
    }
}
