/*
 * Declares license management in two groups: methods keyed by a serial key that list, add and
 * remove licenses or fetch an activation key, and methods keyed by a subject Guid that activate,
 * deactivate and query status or info.
 */
using System;
using System.Collections.Generic;

namespace QuaveRen.Server.Licensing
{
    /// <remarks><threadsafety>All the methods in this interface are thread-safe.</threadsafety></remarks>
    public interface ILicenseManager
    {
        IEnumerable<LicenseInfo> GetLicenses();

        string GetActivationKey(string serialKey);

        void AddLicense(string serialKey, string activationKey, string licenseKey);

        void RemoveLicense(string serialKey);

        void Activate(Guid subjectId);

        void Deactivate(Guid subjectId);

        LicenseStatus GetLicenseStatus(Guid subjectId);

        LicenseInfo GetLicenseInfo(Guid subjectId);
    }
}
