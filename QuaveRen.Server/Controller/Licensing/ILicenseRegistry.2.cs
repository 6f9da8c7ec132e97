using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Controller.Licensing.Activation;
using QuaveRen.Server.Controller.Scheduling;
using QuaveRen.Server.Licensing;

namespace QuaveRen.Server.Controller.Licensing
{
    /// <summary>
    /// Enumerates facilitated invocations of internal types and with reflection through the License class.
    /// </summary>
    internal interface ILicenseRegistry
    {
        /// <summary>
        /// Occurs when the license data is changed.
        /// </summary>
        event EventHandler DataChanged;

        /// <summary>
        /// Takes the activation system as a parameter rather than holding one, so the caller
        /// chooses which system validates the returned data.
        /// </summary>
        LicenseData[] GetLicenseData(IActivationSystem activationSystem);
        /// <summary>
        /// Returns the current subjects as an array snapshot.
        /// </summary>
        Subject[] GetSubjects();
        /// <summary>
        /// Adds a license to the registry.
        /// </summary>
        /// <param name="license">A license to add to the registry.</param>
        void AddLicense(Data.License license);

        /// <summary>
        /// Removes a license from the registry with the ability to update the subjects.
        /// </summary>
        /// <param name="serialKey">A license serial key to remove from the registry.</param>
        /// <param name="updateSubjects">If true, register SubjectCalculator for update subjects on DataChanged event, 
        /// else update subjects immediately using SubjectCalculator</param>
        void RemoveLicense(string serialKey, bool updateSubjects);

        /// <summary>
        /// Removes a set of licenses from the registry.
        /// </summary>
        /// <param name="serialKeys">A set of license serial keys.</param>
        void RemoveLicenses(IEnumerable<string> serialKeys);

        /// <summary>
        /// Updates the registration of the specified subject.
        /// </summary>
        /// <param name="subjectId">The subject identifier.</param>
        /// <param name="serialKey">The serial key to find a licensed subject.</param>
        void UpdateSubjectRegistration(Guid subjectId, string serialKey);
    }
}
