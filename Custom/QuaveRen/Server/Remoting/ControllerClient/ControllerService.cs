namespace QuaveRen.Server.Remoting.ControllerClient {
    
    
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.datadynamics.com/quaveren.server/controller", ConfigurationName="QuaveRen.Server.Remoting.ControllerClient.ControllerService")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    internal interface ControllerService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/GetLicenseInfo", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/GetLicenseInfoResponse")]
        LicenseInfo GetLicenseInfo(System.Guid subjectId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/SelectResources", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/SelectResourcesResponse")]
        Resource[] SelectResources(ResourceQuery query);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/InsertResource", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/InsertResourceResponse")]
        ResourceIdentifier InsertResource(Resource resource);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/UpdateResource", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/UpdateResourceResponse")]
        void UpdateResource(Resource resource);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/DeleteResource", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/DeleteResourceResponse")]
        void DeleteResource(ResourceIdentifier identifier);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/SelectPolicies", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/SelectPoliciesResponse")]
        PolicyQueryResult SelectPolicies(PolicyQuery query);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/InsertPolicy", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/InsertPolicyResponse")]
        System.Guid InsertPolicy(Policy policy);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/UpdatePolicy", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/UpdatePolicyResponse")]
        void UpdatePolicy(Policy policy);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/DeletePolicy", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/DeletePolicyResponse")]
        void DeletePolicy(System.Guid id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/SelectJournalEntries", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/SelectJournalEntriesResponse")]
        JournalEntryQueryResult SelectJournalEntries(JournalEntryQuery query);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/InsertJournalEntry", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/InsertJournalEntryResponse")]
        JournalEntryHandle InsertJournalEntry(JournalEntry entry);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/UpdateJournalEntry", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/UpdateJournalEntryResponse")]
        JournalEntryHandle UpdateJournalEntry(JournalEntry entry);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/DeleteJournalEntry", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/DeleteJournalEntryResponse")]
        void DeleteJournalEntry(JournalEntryHandle handle);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/QueryAgentStates", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/QueryAgentStatesResponse")]
        AgentState[] QueryAgentStates();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/Register", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/RegisterResponse")]
        AgentRegistration Register(AgentState agentState);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/Notify", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/NotifyResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(AgentIsNotRegisteredFault), Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/NotifyAgentIsNotRegisteredFaultFault", Name="AgentIsNotRegisteredFault")]
        void Notify(AgentState agentState);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/Unregister", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/UnregisterResponse")]
        void Unregister(AgentRegistration registration, AgentState agentState);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/TakeTask", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/TakeTaskResponse")]
        Task TakeTask(System.Guid id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/TaskProgress", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/TaskProgressResponse")]
        void TaskProgress(System.Guid id, int progressPercentage);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/TaskComplete", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/TaskCompleteResponse")]
        void TaskComplete(System.Guid id, bool cancelled, byte[] data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/TaskFail", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/TaskFailResponse")]
        void TaskFail(System.Guid id, byte[] data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/RegisterCache", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/RegisterCacheResponse")]
        void RegisterCache(string key, CacheItemPriority priority, Expiration expiration, AgentCache cache);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/LookupCache", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/LookupCacheResponse")]
        Cache LookupCache(string key);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/UnregisterCache", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/UnregisterCacheResponse")]
        void UnregisterCache(string key, AgentCache cache);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/GetConfiguration", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/GetConfigurationResponse")]
        System.Collections.Generic.Dictionary<string, string> GetConfiguration(ConfigurationSection section);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/SetConfiguration", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/SetConfigurationResponse")]
        void SetConfiguration(ConfigurationSection section, System.Collections.Generic.Dictionary<string, string> settings);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/GetLicenses", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/GetLicensesResponse")]
        LicenseInfo[] GetLicenses();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/GetActivationKey", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/GetActivationKeyResponse")]
        string GetActivationKey(string serialKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/AddLicense", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/AddLicenseResponse")]
        void AddLicense(string serialKey, string activationKey, string licenseKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/RemoveLicense", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/RemoveLicenseResponse")]
        void RemoveLicense(string serialKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/Activate", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/ActivateResponse")]
        void Activate(System.Guid subjectId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/Deactivate", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/DeactivateResponse")]
        void Deactivate(System.Guid subjectId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.datadynamics.com/quaveren.server/controller/ControllerService/GetLicenseStatus", ReplyAction="http://www.datadynamics.com/quaveren.server/controller/ControllerService/GetLicenseStatusResponse")]
        LicenseStatus GetLicenseStatus(System.Guid subjectId);
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    internal class ControllerServiceClient : System.ServiceModel.ClientBase<ControllerService>, ControllerService {
        
        public ControllerServiceClient() {
        }
        
        public ControllerServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public ControllerServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ControllerServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ControllerServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public LicenseInfo GetLicenseInfo(System.Guid subjectId) {
            return base.Channel.GetLicenseInfo(subjectId);
        }
        
        public Resource[] SelectResources(ResourceQuery query) {
            return base.Channel.SelectResources(query);
        }
        
        public ResourceIdentifier InsertResource(Resource resource) {
            return base.Channel.InsertResource(resource);
        }
        
        public void UpdateResource(Resource resource) {
            base.Channel.UpdateResource(resource);
        }
        
        public void DeleteResource(ResourceIdentifier identifier) {
            base.Channel.DeleteResource(identifier);
        }
        
        public PolicyQueryResult SelectPolicies(PolicyQuery query) {
            return base.Channel.SelectPolicies(query);
        }
        
        public System.Guid InsertPolicy(Policy policy) {
            return base.Channel.InsertPolicy(policy);
        }
        
        public void UpdatePolicy(Policy policy) {
            base.Channel.UpdatePolicy(policy);
        }
        
        public void DeletePolicy(System.Guid id) {
            base.Channel.DeletePolicy(id);
        }
        
        public JournalEntryQueryResult SelectJournalEntries(JournalEntryQuery query) {
            return base.Channel.SelectJournalEntries(query);
        }
        
        public JournalEntryHandle InsertJournalEntry(JournalEntry entry) {
            return base.Channel.InsertJournalEntry(entry);
        }
        
        public JournalEntryHandle UpdateJournalEntry(JournalEntry entry) {
            return base.Channel.UpdateJournalEntry(entry);
        }
        
        public void DeleteJournalEntry(JournalEntryHandle handle) {
            base.Channel.DeleteJournalEntry(handle);
        }
        
        public AgentState[] QueryAgentStates() {
            return base.Channel.QueryAgentStates();
        }
        
        public AgentRegistration Register(AgentState agentState) {
            return base.Channel.Register(agentState);
        }
        
        public void Notify(AgentState agentState) {
            base.Channel.Notify(agentState);
        }
        
        public void Unregister(AgentRegistration registration, AgentState agentState) {
            base.Channel.Unregister(registration, agentState);
        }
        
        public Task TakeTask(System.Guid id) {
            return base.Channel.TakeTask(id);
        }
        
        public void TaskProgress(System.Guid id, int progressPercentage) {
            base.Channel.TaskProgress(id, progressPercentage);
        }
        
        public void TaskComplete(System.Guid id, bool cancelled, byte[] data) {
            base.Channel.TaskComplete(id, cancelled, data);
        }
        
        public void TaskFail(System.Guid id, byte[] data) {
            base.Channel.TaskFail(id, data);
        }
        
        public void RegisterCache(string key, CacheItemPriority priority, Expiration expiration, AgentCache cache) {
            base.Channel.RegisterCache(key, priority, expiration, cache);
        }
        
        public Cache LookupCache(string key) {
            return base.Channel.LookupCache(key);
        }
        
        public void UnregisterCache(string key, AgentCache cache) {
            base.Channel.UnregisterCache(key, cache);
        }
        
        public System.Collections.Generic.Dictionary<string, string> GetConfiguration(ConfigurationSection section) {
            return base.Channel.GetConfiguration(section);
        }
        
        public void SetConfiguration(ConfigurationSection section, System.Collections.Generic.Dictionary<string, string> settings) {
            base.Channel.SetConfiguration(section, settings);
        }
        
        public LicenseInfo[] GetLicenses() {
            return base.Channel.GetLicenses();
        }
        
        public string GetActivationKey(string serialKey) {
            return base.Channel.GetActivationKey(serialKey);
        }
        
        public void AddLicense(string serialKey, string activationKey, string licenseKey) {
            base.Channel.AddLicense(serialKey, activationKey, licenseKey);
        }
        
        public void RemoveLicense(string serialKey) {
            base.Channel.RemoveLicense(serialKey);
        }
        
        public void Activate(System.Guid subjectId) {
            base.Channel.Activate(subjectId);
        }
        
        public void Deactivate(System.Guid subjectId) {
            base.Channel.Deactivate(subjectId);
        }
        
        public LicenseStatus GetLicenseStatus(System.Guid subjectId) {
            return base.Channel.GetLicenseStatus(subjectId);
        }
    }
}
