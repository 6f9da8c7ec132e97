/*
 * Stamps a new description with one local timestamp for both its creation and modification dates,
 * and with the current security identity's name as both its creator and modifier; derived
 * descriptors can override Describe.
 */
using System;
using QuaveRen.Server.Management.Descriptions;
using QuaveRen.Server.Remoting.Storage;
using QuaveRen.Server.Security;

namespace QuaveRen.Server.Management.Descriptions
{
    internal abstract class ItemDescriptor<TDescription>
        : IDescriptor<TDescription>
        where TDescription : ItemDescription
    {
        public virtual void Describe(byte[] data, TDescription description)
        {
            // The clock is read once so CreationDate and ModifiedDate hold exactly the same value.
            var now = DateTime.Now;
            var creationDate = now;
            description.ModifiedDate = now;
            description.CreationDate = creationDate;
            var currentIdentityName = SecurityContext.CurrentIdentity.Name;
            var createdBy = currentIdentityName;
            description.ModifiedBy = currentIdentityName;
            description.CreatedBy = createdBy;
        }
    }
}
