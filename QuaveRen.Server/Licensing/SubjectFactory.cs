using System;

namespace QuaveRen.Server.Licensing
{
    /// <summary>
    /// Provides identifiers based on registration id.
    /// </summary>
    public static class SubjectFactory
    {
        /// <summary>
        /// These ids are fixed literals, and every call returns the same Guid. Anything keyed by
        /// them depends on these values staying unchanged.
        /// </summary>
        private static readonly Guid ControllerRegistrationId =
            new Guid("0EDBCF53-E24F-481d-BFF2-F568217A3E26");
        
        private static readonly Guid DesignerAddonId =
			new Guid("C3471A6C-BC3C-49B7-8DA4-52B76E06C3EA");

        /// <summary>
        /// Returns ID for the controller.
        /// </summary>
        public static Guid GetControllerId()
        {
            return ControllerRegistrationId;
        }

        /// <summary>
		/// Returns ID for the designer addon.
		/// </summary>
	    public static Guid GetDesignerAddonId()
	    {
		    return DesignerAddonId;
	    }

        /// <summary>
        /// Returns ID by agent registration.
        /// </summary>
        /// <param name="registration">Registration to generate ID.</param>
        public static Guid GetAgentId(Execution.IAgentRegistration registration)
        {
            // The agent id is the registration's own Id, with no derivation. A null registration
            // throws NullReferenceException.
            return registration.Id;
        }
    }
}
