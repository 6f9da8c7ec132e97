/*
 * Declares the WCF contract that clients and runner agents call on the controller. It covers token
 * handling and user context, policy records, journal entries, agent registration and state, shared
 * cache entries, configuration sections and licensing. Every operation is request-reply, so even
 * void calls return a reply message that can carry a fault back to the caller. The interface holds
 * no state, and no call order is enforced here.
 */
using System;
using System.Collections.Generic;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Security;
using QuaveRen.Server.Remoting.Runner;

namespace QuaveRen.Server.Remoting.Controller
{
    /// <summary>
    /// The Namespace and Name form the contract's identity on the wire and are independent of the
    /// C# interface name, so changing either breaks clients built against the current values.
    /// </summary>
    [System.ServiceModel.ServiceContract(Namespace = "http://schemas.reportvendor.example/quaverenserver", Name = "ControllerService")]
    [ExceptionBehavior]
    public interface IControllerService
    {
        /// <summary>
        /// IsOneWay = false is set on every operation; a one-way operation could not send a reply
        /// or a fault, so removing it would hide server errors from callers.
        /// </summary>
        [System.ServiceModel.OperationContract(IsOneWay = false)]
        string CreateToken(string username, string password, string custom);

        [System.ServiceModel.OperationContract(IsOneWay = false)]
        bool ValidateToken(string token);

        [System.ServiceModel.OperationContract(IsOneWay = false)]
        void DisposeToken(string token);

        [System.ServiceModel.OperationContract(IsOneWay = false)]
        string FilterRoles(string token, string roles);

        [System.ServiceModel.OperationContract(IsOneWay = false)]
        UserDescription GetUserDescription(string token);

        [System.ServiceModel.OperationContract(IsOneWay = false)]
        string GetUserContext(string token);

        /// <summary>
        /// Unlike the user-context calls, this one and the key listing below take no token, so the
        /// contract passes no caller identity for them.
        /// </summary>
        [System.ServiceModel.OperationContract(IsOneWay = false)]
        string GetAdminContext();

        [System.ServiceModel.OperationContract(IsOneWay = false)]
        IEnumerable<string> GetUserContextKeys();

        [System.ServiceModel.OperationContract(IsOneWay = false)]
        string GetCacheKeySalt(string token);

        [System.ServiceModel.OperationContract(IsOneWay = false)]
        PolicyQueryResult SelectPolicies(string token, PolicyQuery query);

        /// <summary>
        /// The returned Guid is the value DeletePolicy takes, while UpdatePolicy receives the whole
        /// Policy instead of an id.
        /// </summary>
        [System.ServiceModel.OperationContract(IsOneWay = false)]
        Guid InsertPolicy(string token, Policy policy);

        [System.ServiceModel.OperationContract(IsOneWay = false)]
        void UpdatePolicy(string token, Policy policy);

        [System.ServiceModel.OperationContract(IsOneWay = false)]
        void DeletePolicy(string token, Guid id);

        [System.ServiceModel.OperationContract(IsOneWay = false)]
        JournalEntryQueryResult SelectJournalEntries(JournalEntryQuery query);

        /// <summary>
        /// Insert and update both return a JournalEntryHandle, which is what DeleteJournalEntry
        /// expects, so callers should keep the handle instead of the entry.
        /// </summary>
        [System.ServiceModel.OperationContract(IsOneWay = false)]
        JournalEntryHandle InsertJournalEntry(JournalEntry entry);

        [System.ServiceModel.OperationContract(IsOneWay = false)]
        JournalEntryHandle UpdateJournalEntry(JournalEntry entry);

        [System.ServiceModel.OperationContract(IsOneWay = false)]
        void DeleteJournalEntry(JournalEntryHandle handle);

        [System.ServiceModel.OperationContract(IsOneWay = false)]
        IEnumerable<AgentState> QueryAgentStates();

        [System.ServiceModel.OperationContract(IsOneWay = false)]
        AgentRegistration Register(AgentState agentState);

        /// <summary>
        /// Notify is the only operation that declares a typed fault, so clients can catch
        /// AgentIsNotRegisteredFault separately from other faults.
        /// </summary>
        [System.ServiceModel.OperationContract(IsOneWay = false)]
        [System.ServiceModel.FaultContract(typeof(AgentIsNotRegisteredFault))]
        void Notify(AgentState agentState);

        [System.ServiceModel.OperationContract(IsOneWay = false)]
        void Unregister(AgentRegistration registration, AgentState agentState);

        /// <summary>
        /// Register and unregister identify an entry by both key and AgentCache, while LookupCache
        /// takes only the key.
        /// </summary>
        [System.ServiceModel.OperationContract(IsOneWay = false)]
        void RegisterCache(string key, CacheItemPriority priority, Expiration expiration, AgentCache cache);

        [System.ServiceModel.OperationContract(IsOneWay = false)]
        Cache LookupCache(string key);

        [System.ServiceModel.OperationContract(IsOneWay = false)]
        void UnregisterCache(string key, AgentCache cache);

        [System.ServiceModel.OperationContract(IsOneWay = false)]
        IDictionary<string, string> GetConfiguration(ConfigurationSection section);

        [System.ServiceModel.OperationContract(IsOneWay = false)]
        void SetConfiguration(ConfigurationSection section, IDictionary<string, string> settings);

        [System.ServiceModel.OperationContract(IsOneWay = false)]
        IEnumerable<LicenseInfo> GetLicenses();

        [System.ServiceModel.OperationContract(IsOneWay = false)]
        string GetActivationKey(string serialKey);

        /// <summary>
        /// Takes the same serial key as GetActivationKey and RemoveLicense, together with an
        /// activation key and a license key.
        /// </summary>
        [System.ServiceModel.OperationContract(IsOneWay = false)]
        void AddLicense(string serialKey, string activationKey, string licenseKey);

        [System.ServiceModel.OperationContract(IsOneWay = false)]
        void RemoveLicense(string serialKey);

        [System.ServiceModel.OperationContract(IsOneWay = false)]
        void Activate(Guid subjectId);

        [System.ServiceModel.OperationContract(IsOneWay = false)]
        void Deactivate(Guid subjectId);

        [System.ServiceModel.OperationContract(IsOneWay = false)]
        LicenseStatus GetLicenseStatus(Guid subjectId);

        [System.ServiceModel.OperationContract(IsOneWay = false)]
        LicenseInfo GetLicenseInfo(Guid subjectId);
    }
}
