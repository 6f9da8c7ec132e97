using System.Collections.Generic;
using System.Linq;

namespace QuaveRen.Server.Security
{
    /// <summary>
    /// Adapts extensible provider to RoleProvider.
    /// </summary>
	public class RoleProviderAdapter : IExtensibleRoleProvider
    {
		/// <summary>
		/// Every call is forwarded to the wrapped provider. This adapter only picks the default
		/// permission: Granted for the Everyone role on the scheduling resource and on built-in
		/// shared policy templates, None otherwise.
		/// </summary>
		private const string EveryoneRole = "Everyone"; 
		private const string AllowScheduleResource = "Report:FakeScheduleId";
        private const string SharedPolicyTemplateResourcePrefix = "SharedPolicyTemplate:";
        /// <summary>
        /// This is an inclusive upper bound. Template ids up to and including 100 count as
        /// built-in.
        /// </summary>
        private const int MaxSystemSharedPolicyTemplateId = 100;

        private readonly IExtensibleRoleProvider _provider;

        /// <summary>
        /// Initializes a new instance of the RoleProviderAdapter class.
        /// </summary>
        public RoleProviderAdapter(IExtensibleRoleProvider provider)
        {
            if (provider == null)
            {
                throw new System.ArgumentNullException("provider");
            }

            _provider = provider;
        }

	    public bool ValidatePermission(string rolename, string resource, Permissions permissions)
	    {
	        return _provider.ValidatePermission(rolename, resource, permissions);
	    }

        /// <summary>
        /// Gets permissions for a set of roles by a set of resources.
        /// </summary>
        /// <param name="rolenames">A list of role names.</param>
        /// <param name="resources">A list of resource names.</param>
        public ICollection<KeyValuePair<string, Permissions>> GetPermissions(string[] rolenames, string[] resources)
		{
			// ToDictionary throws if resources holds the same name twice. Example: rolenames
			// {"Everyone","Sales"} and resources {"Report:FakeScheduleId","Report:5"} give
			// defaults Granted and None. Without "Everyone" in rolenames, both are None.
			return GetPermissions(rolenames, resources, resources.ToDictionary(x => x, x => IsResourceWithDefaultPermissionValue(x) && rolenames.Contains(EveryoneRole) ? Permissions.Granted : Permissions.None));
		}

        /// <summary>
        /// Gets permissions for a set of roles by a set of resources.
        /// </summary>
		/// <param name="rolenames">A list of role names.</param>
        /// <param name="resources">A list of resource names.</param>
		/// <param name="defaultValues">Default permission values for a resources.</param>
		public ICollection<KeyValuePair<string, Permissions>> GetPermissions(string[] rolenames, string[] resources, IDictionary<string, Permissions> defaultValues)
		{
			return _provider.GetPermissions(rolenames, resources, defaultValues);
		}
		
		/// <summary>
		/// Gets permissions for a specific role by the single resource.
		/// </summary>
		/// <param name="rolename">A role name.</param>
		/// <param name="resource">A resource for which to get permissions.</param>
        public Permissions GetPermission(string rolename, string resource)
		{
			// Same default rule as the batch overload, but checked against the single role name.
			// The match is exact and case-sensitive.
			return GetPermission(rolename, resource, IsResourceWithDefaultPermissionValue(resource) && rolename == EveryoneRole ? Permissions.Granted : Permissions.None);
		}
		
		/// <summary>
		/// Gets permissions for a specific role by the single resource.
		/// </summary>
		/// <param name="rolename">A role name.</param>
		/// <param name="resource">A resource for which to get permissions.</param>
		/// <param name="defaultValue">Default permissions for a resource.</param>
        public Permissions GetPermission(string rolename, string resource, Permissions defaultValue)
		{
			return _provider.GetPermission(rolename, resource, defaultValue);
		}
		
		/// <summary>
		/// Sets permissions for a specific role by the single resource.
		/// </summary>
		/// <param name="rolename">A role name.</param>
		/// <param name="resource">A resource for which to set permissions.</param>
		/// <param name="permissions">Permissions to set.</param>
        public void SetPermission(string rolename, string resource, Permissions permissions)
		{
			// The default is computed by the same rule as GetPermission, so reads and writes pass
			// the provider the same default for a resource.
			SetPermission(rolename, resource, permissions, IsResourceWithDefaultPermissionValue(resource) && rolename == EveryoneRole ? Permissions.Granted : Permissions.None);
		}
		
		/// <summary>
		/// Sets permissions for a specific role by the single resource.
		/// </summary>
		/// <param name="rolename">A role name.</param>
		/// <param name="resource">A resource for which to set permissions.</param>
		/// <param name="permissions">Permissions to set.</param>
		/// <param name="defaultValue">Default value for a resource.</param>
        public void SetPermission(string rolename, string resource, Permissions permissions, Permissions defaultValue)
		{
			_provider.SetPermission(rolename, resource, permissions, defaultValue);
		}
		
		/// <summary>
		/// Clears all permissions for a specific role.
		/// </summary>
		/// <param name="rolename">A role name.</param>
		public void ClearPermissionForRole(string rolename)
		{
			 _provider.ClearPermissionForRole(rolename);
		}

		/// <summary>
		/// Clears all permissions for a specific resource.
		/// </summary>
		/// <param name="resource">A resource name.</param>
        public void ClearPermissionForResource(string resource)
		{
			 _provider.ClearPermissionForResource(resource);
		}

	    private static bool IsResourceWithDefaultPermissionValue(string resource)
	    {
	        return IsAllowSchedulePermissions(resource) || IsSystemSharedPolicyTemplate(resource);
	    }

	    private static bool IsSystemSharedPolicyTemplate(string resource)
	    {
	        // A null resource throws here.
	        if (!resource.StartsWith(SharedPolicyTemplateResourcePrefix))
		    {
	            return false;
		    }

	        // Replace strips every occurrence of the prefix, not only the leading one.
	        // "SharedPolicyTemplate:12" becomes "12".
	        var templateId = resource.Replace(SharedPolicyTemplateResourcePrefix, string.Empty);

	        int parsedTemplateId;
	        // "SharedPolicyTemplate:100" is built-in, while "SharedPolicyTemplate:101" and
	        // "SharedPolicyTemplate:abc" are not. Zero and negative ids such as "-3" also parse
	        // and count as built-in.
	        return int.TryParse(templateId, out parsedTemplateId) && !(parsedTemplateId > MaxSystemSharedPolicyTemplateId);
	    }

		private static bool IsAllowSchedulePermissions(string resource)
		{
			// This is an exact, case-sensitive comparison. Other "Report:" resources get no
			// default grant.
			return resource == AllowScheduleResource;
		}
    }
}
