/*
 * A plain in-memory IPolicy whose properties can all be read and set freely, with nothing written
 * anywhere. Save is not supported.
 */
using QuaveRen.Server.Scheduling;
using System;

namespace QuaveRen.Server.Controller.Scheduling
{
    internal class NotPersistentPolicy : IPolicy
    {
        #region Implementation of IPolicy

        public Guid Id { get; set; }

        public string TargetId { get; set; }

        public string ParentId { get; set; }

        public string Name { get; set; }

        public DateTime CreationDate { get; set; }

        public string CreatedBy { get; set; }

        public DateTime ModifiedDate { get; set; }

        public string ModifiedBy { get; set; }

        public ISchedule Schedule { get; set; }

        public IDistribution Distribution { get; set; }

        public ICachePolicy CachePolicy { get; set; }

        public IJobEntryTemplate JobEntry { get; set; }

        public PolicyType PolicyType { get; set; }

        public string SharedPolicyTemplateId { get; set; }

        /// <summary>
        /// Always throws NotSupportedException, so a caller holding this policy must never call
        /// Save.
        /// </summary>
        public void Save()
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
