/*
 * Provides an in-memory ILicenseManager for tests. Whether an agent is licensed depends only on
 * the UnlicensedAgents list, and the reported status and info come from the settable LicenseStatus
 * and NoLicense properties. Adding, removing, activating and deactivating do nothing, so a test
 * changes licensing by editing the list or those properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Controller.Scheduling;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Servicing;
using TeslaDb.Common;

namespace QuaveRen.Server.Controller.Tests
{
	internal sealed class MockLicenseManager : ILicenseManager
	{
	    private readonly List<Guid> _unlicensedAgents = new List<Guid>();

	    public MockLicenseManager()
        {
            // Starts as Activated so tests see licensed agents unless they change it.
            LicenseStatus = LicenseStatus.Activated;
        }

	    public IList<Guid> UnlicensedAgents
	    {
	        get { return _unlicensedAgents; }
	    }
        
		public LicenseStatus LicenseStatus { get; set; }

        public Boolean NoLicense { get; set; }

		public IEnumerable<LicenseInfo> GetLicenses()
        {
			// Always an empty list of licenses.
			return new LicenseInfo[0];
        }

        /// <summary>
        /// Echoes the serial key back as its activation key.
        /// </summary>
        public String GetActivationKey(String serialKey)
        {
            return serialKey;
        }

        public void AddLicense(String serialKey, String activationKey, String licenseKey)
        {
        }

        public void RemoveLicense(String serialKey)
        {
            
        }

		public void Activate(Guid subjectId)
        {
		    // Do nothing.
        }

		public void Deactivate(Guid subjectId)
        {
            // Do nothing.
        }

        public Boolean IsActivated(Guid subjectId)
        {
            // An agent counts as activated unless its id is in the list; with an empty list every
            // agent is activated.
            return !_unlicensedAgents.Contains(subjectId);
        }

		public LicenseStatus GetLicenseStatus(Guid subjectId)
        {
            // A listed agent reports Invalid whatever LicenseStatus holds; any other agent gets
            // LicenseStatus, which is Activated by default.
            if (!IsActivated(subjectId))
                return LicenseStatus.Invalid;

            return LicenseStatus;
        }

		public LicenseInfo GetLicenseInfo(Guid subjectId)
        {
			// With NoLicense set this returns null; otherwise every subject gets the same
			// Professional license carrying the current LicenseStatus.
			return NoLicense ? null : new LicenseInfo("000011110000111100001111", PackageCode.Professional, LicenseStatus, 0);
        }

	}
}
