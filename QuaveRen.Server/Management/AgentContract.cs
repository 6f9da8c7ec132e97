/*
 * Builds a read-only display model of one agent from the property bag in an AgentState. The
 * constructor copies the id and the host, version and product key entries, and derives a trial
 * flag and a localized connection status. An entry that is missing leaves its property null, or
 * the trial flag false. LicenseStatus and IsLicensed are computed from ProductKey each time they
 * are read.
 */
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Management.Security;
using System;
using System.Diagnostics.CodeAnalysis;

namespace QuaveRen.Server.Management
{
    internal sealed class AgentContract
    {
        public const string AgentVersionProperty = "AgentVersion";
        public const string AgentHostProperty = "AgentHost";
        public const string ProductKeyProperty = "ProductKey";
        public const string LicenseStatusProperty = "LicenseStatus";
        public const string ConnectionStatusProperty = "ConnectionStatus";

        bool _isTrial;

        public AgentContract(QuaveRen.Server.Execution.AgentState state)
        {
            Id = state.Id.ToString();

            string value;
            if (state.TryGetValue(AgentHostProperty, out value))
                Host = value;

            if (state.TryGetValue(AgentVersionProperty, out value))
                Version = value;

            if (state.TryGetValue(ProductKeyProperty, out value))
                ProductKey = value;

            Licensing.LicenseStatus licenseStatus;
            if (state.TryGetValue(LicenseStatusProperty, out value))
                _isTrial = Enum.TryParse(value, true, out licenseStatus) && Licensing.LicenseStatus.Trial == licenseStatus;

            if (state.TryGetValue(ConnectionStatusProperty, out value))
                ConnectionStatus = string.Compare(value, "connected", StringComparison.OrdinalIgnoreCase) == 0 ? SR.AgentStatus_Connected : SR.AgentStatus_CannotConnect;
        }

        public string Id { get; set; }

        public string Host { get; set; }

        public string Version { get; set; }

        public string ProductKey { get; set; }

        public bool IsTrial
        {
            get
            {
                return _isTrial;
            }
        }

        public string LicenseStatus
        {
            get
            {
                if (string.IsNullOrEmpty(ProductKey))
                    return SR.Agents_NoLicenseAvailable;

                // The key is grouped by fours for display, e.g. "ABCDEFGH" becomes "ABCD-EFGH".
                return string.Format(SR.AgentStatus_Licensed, LicenseContract.FormatProductKey(ProductKey));
            }
        }

        public bool IsLicensed
        {
            get
            {
                // Uses the same empty test as LicenseStatus, so the two properties always agree.
                return !string.IsNullOrEmpty(ProductKey);
            }
        }

        public string ConnectionStatus { get; set; }
    }
}
