/*
 * Maps configuration section values between the server-side enum and the service-contract enum,
 * one switch per direction. The two methods are inverses over the six sections listed in each
 * switch (Agent, SecurityProvider, Smtp, Site, Auditing, ScheduleSecurity). Any other value throws
 * ArgumentOutOfRangeException, so a member added to either enum must get a case in both methods.
 */
#region Using directives

using System;

using QuaveRen.Server.Configuration;
using DataContract = QuaveRen.Server.Remoting.Controller;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Extensions
{
	/// <summary>
	/// Provides extension methods for conversions between server-side and service-side configuration section types.
	/// </summary>
	static class ConfigurationSectionExtension
	{
		/// <summary>
		/// Converts configuration section type to service contract type.
		/// </summary>
		/// <param name="section">Configuration section.</param>
		/// <returns>Service contract type.</returns>
        public static DataContract.ConfigurationSection ToDataContract(this QuaveRen.Server.Configuration.ConfigurationSection section)
		{
			// The switch pairs members by name, not by numeric value, so the two enums may number
			// their members differently without breaking the mapping.
			switch (section)
			{
				case ConfigurationSection.Agent:
                    return DataContract.ConfigurationSection.Agent;
                    
				case ConfigurationSection.SecurityProvider:
                    return DataContract.ConfigurationSection.SecurityProvider;
                    
				case ConfigurationSection.Smtp:
                    return DataContract.ConfigurationSection.Smtp;

                case ConfigurationSection.Site:
                    return DataContract.ConfigurationSection.Site;

                case ConfigurationSection.Auditing:
                    return DataContract.ConfigurationSection.Auditing;
                                    
				case ConfigurationSection.ScheduleSecurity:
                    return DataContract.ConfigurationSection.ScheduleSecurity;
                    
				// Reached for a value outside the six sections, such as an integer cast to the
				// enum, or a new server-side member that has no contract counterpart yet.
				default:
					throw new ArgumentOutOfRangeException("section");
			}
		}

        /// <summary>
        /// Converts service contract type to configuration section type.
        /// </summary>
        /// <param name="section">Service contract type.</param>
        /// <returns>Configuration section.</returns>
		public static QuaveRen.Server.Configuration.ConfigurationSection FromDataContract(this DataContract.ConfigurationSection section)
		{
			// Mirrors ToDataContract case for case, so converting a section to the contract form
			// and back yields the original value.
			switch (section)
			{
				case DataContract.ConfigurationSection.Agent:
					return ConfigurationSection.Agent;
					
				case DataContract.ConfigurationSection.SecurityProvider:
					return ConfigurationSection.SecurityProvider;
					
				case DataContract.ConfigurationSection.Smtp:
					return ConfigurationSection.Smtp;

                case DataContract.ConfigurationSection.Site:
                    return ConfigurationSection.Site;

                case DataContract.ConfigurationSection.Auditing:
                    return ConfigurationSection.Auditing;
                    
				case DataContract.ConfigurationSection.ScheduleSecurity:
					return ConfigurationSection.ScheduleSecurity;
					
				// Rejects contract values that have no server-side section instead of guessing
				// one.
				default:
					throw new ArgumentOutOfRangeException("section");
			}
		}
	}
}
