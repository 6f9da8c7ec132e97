using System;
using System.Linq;
using System.Threading.Tasks;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.ReportServices.Contracts;
using QuaveRen.Server.ReportServices.Utilities;
using QuaveRen.Server.Security;
using TeslaDb.Common;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

namespace QuaveRen.Server.ReportServices.Security
{
    /// <summary>
    /// The user of one service call: its security token, what the controller's security provider
    /// tells about the token and the user the store knows under it.
    /// </summary>
    internal sealed class UserInfo : IUser
    {
        private readonly string _token;
        private readonly IServiceProvider _serviceProvider;
        private bool? _isAuthenticated;
        private IUser _user;

        public UserInfo(string token, IServiceProvider serviceProvider)
        {
            if (serviceProvider == null)
                throw new ArgumentNullException("serviceProvider");

            _token = token;
            _serviceProvider = serviceProvider;
        }

        /// <summary>True when the controller accepts the token; an empty token is never accepted.</summary>
        public bool IsAuthenticated
        {
            get
            {
                if (_isAuthenticated == null)
                    _isAuthenticated = !string.IsNullOrEmpty(_token) && SecurityProvider.ValidateToken(_token);
                return _isAuthenticated.Value;
            }
        }

        /// <summary>The serialized user context of the token, handed to the tasks the user queues.</summary>
        public string UserContext
        {
            get
            {
                var context = SecurityProvider.GetUserContext(_token);
                return context == null ? null : context.Serialize();
            }
        }

        /// <summary>The salt of the cache keys of the user's results.</summary>
        public string TenantCode
        {
            get { return SecurityProvider.GetCacheKeySalt(_token); }
        }

        public UserCapabilities GetCapabilities()
        {
            var roles = Session.GetCollection<Role>().Scan().Select(x => x.Value).Where(x => IsMember(x.Name)).ToArray();
            var licenseManager = _serviceProvider.Get<ILicenseManager>();
            return new UserCapabilities
            {
                IsEvaluationVersion = licenseManager != null &&
                    licenseManager.GetLicenseStatus(SubjectFactory.GetControllerId()) == LicenseStatus.Trial,
                IsDesignPermitted = IsAdmin() || roles.CanCreate(Conventions.GetCollectionName<Documents.Report>()),
                IsSchedulePermitted = IsAdmin() || roles.CanCreate(ArsCollections.ReportSchedules),
                HasAdminPrivileges = IsAdmin(),
                Email = Email
            };
        }

        /// <summary>The access control list of the item, one record per role.</summary>
        public PermissionRecord[] GetPermissions(StorageType type, string id)
        {
            return Session.RetrieveAcl(type.GetCollectionName(), id)
                .Select(x => new PermissionRecord
                {
                    Role = x.Role,
                    Permission = (byte)x.Operations.ToPermissions(),
                    IsMember = IsMember(x.Role),
                    IsReadOnly = IsReadOnly(x.Role)
                })
                .ToArray();
        }

        /// <summary>
        /// Replaces the access control list of the item by the records. The entries of the read-only
        /// roles stay as they are whatever the records say.
        /// </summary>
        public PermissionRecord[] SetPermissions(StorageType type, string id, PermissionRecord[] permissions)
        {
            var collectionName = type.GetCollectionName();
            var kept = Session.RetrieveAcl(collectionName, id).Where(x => IsReadOnly(x.Role));
            var changed = (permissions ?? new PermissionRecord[0])
                .Where(x => !string.IsNullOrEmpty(x.Role) && !IsReadOnly(x.Role))
                .Select(x => new AccessControlEntry(x.Role, ((Permissions)x.Permission).ToOperations()));
            Session.ReplaceAcl(collectionName, id, kept.Concat(changed).ToArray());
            return GetPermissions(type, id);
        }

        #region IUser

        public string Name => User.Name;

        public string Email => User.Email;

        public string Key => User.Key;

        public string[] Roles => User.Roles;

        public bool IsAdmin() => User.IsAdmin();

        public bool IsAnonymous() => User.IsAnonymous();

        public bool IsInRole(string role) => User.IsInRole(role);

        public Task<byte[]> Serialize() => User.Serialize();

        #endregion

        private ISecurityProvider SecurityProvider => _serviceProvider.Get<ISecurityProvider>();

        private IDocumentSession Session => _serviceProvider.Get<IDocumentSession>();

        /// <summary>The user as the store knows it, read once.</summary>
        private IUser User => _user ?? (_user = Session.GetCurrentUser());

        private string PersonalRole => Role.UserRolePrefix + Name;

        private bool IsMember(string role) =>
            IsInRole(role) || string.Equals(role, PersonalRole, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(role, Role.EveryoneRole, StringComparison.OrdinalIgnoreCase);

        /// <summary>The user's own role and the administrators keep their rights on every item.</summary>
        private bool IsReadOnly(string role) =>
            string.Equals(role, PersonalRole, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(role, Role.AdministratorRole, StringComparison.OrdinalIgnoreCase);
    }
}
