/*
 * Test double for license checks. Tests mark agents unlicensed by adding ids to UnlicensedAgents,
 * set the reported LicenseStatus, or set NoLicense so that GetLicenseInfo returns null. Methods
 * that change licenses do nothing.
 */
using System;
using System.Collections.Generic;
using QuaveRen.Server.Licensing;

namespace QuaveRen.Server.Controller.Tests
{
    internal sealed class MockLicenseManager : ILicenseManager
    {
        private readonly List<Guid> _unlicensedAgents = new List<Guid>();

        public MockLicenseManager()
        {
            LicenseStatus = LicenseStatus.Activated;
        }

        /// <summary>
        /// The live list is returned, so tests add ids to it directly; IsActivated and
        /// GetLicenseStatus read it on every call.
        /// </summary>
        public IList<Guid> UnlicensedAgents { get { return _unlicensedAgents; } }

        public LicenseStatus LicenseStatus { get; set; }

        public bool NoLicense { get; set; }

        public IEnumerable<LicenseInfo> GetLicenses()
        {
            return new LicenseInfo[]{};
        }

        public string GetActivationKey(string serialKey)
        {
            return serialKey;
        }

        public void AddLicense(string serialKey, string activationKey, string licenseKey)
        {
        }

        public void RemoveLicense(string serialKey)
        {
        }

        public void Activate(Guid subjectId)
        {
        }

        public void Deactivate(Guid subjectId)
        {
        }

        public bool IsActivated(Guid subjectId)
        {
            // Every id is treated as activated unless a test listed it.
            return !_unlicensedAgents.Contains(subjectId);
        }

        public LicenseStatus GetLicenseStatus(Guid subjectId)
        {
            if (!IsActivated(subjectId))
            {
                return LicenseStatus.Invalid;
            }

            return LicenseStatus;
        }

        public LicenseInfo GetLicenseInfo(Guid subjectId)
        {
            // NoLicense makes this return null, which Scheduler.CheckLicense treats the same as an
            // Invalid license.
            if (!NoLicense)
            {
                return new LicenseInfo("000011110000111100001111", PackageCode.Controller, LicenseStatus, 0);
            }

            return null;
        }
    }
}
