/*
 * Store of licenses and their subjects. Licenses are added as objects and removed by serial key,
 * one at a time or in bulk, and a subject can be rebound to a serial key by id. DataChanged
 * notifies listeners, and GetLicenseData builds license data from a given activation system.
 */
using System;
using System.Collections.Generic;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Controller.Execution;
using QuaveRen.Server.Controller.Licensing.Activation;
using QuaveRen.Server.Controller.Licensing.Gsac;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Licensing;

namespace QuaveRen.Server.Controller.Licensing
{
    internal interface ILicenseRegistry
    {
        event EventHandler DataChanged;

        LicenseData[] GetLicenseData(IActivationSystem activationSystem);

        Subject[] GetSubjects();

        void AddLicense(License license);

        void RemoveLicense(string serialKey, bool updateSubjects);

        void RemoveLicenses(IEnumerable<string> serialKeys);

        void UpdateSubjectRegistration(Guid subjectId, string serialKey);
    }
}
