/*
 * Exposes the server's controller operations as one remote service: security tokens, scheduled
 * policies, journal entries, agents, runner tasks, agent caches, configuration and licensing. Each
 * public method forwards to one server-side interface, either through the inherited With helper
 * typed by that interface or through a static helper such as ScheduleQueryImpl or
 * AuthorizationImpl. Data contracts received from callers are converted with FromDataContract
 * before the call, and results are converted back with ToDataContract or Serialize. Every method
 * runs inside a MethodTraceBlock. It logs any exception with the error message for its area, then
 * the stack trace, and rethrows it. The report-policy methods also keep a matching report-schedule
 * document, stored through IDocumentEngine, in step with the scheduler's policy.
 */
namespace QuaveRen.Server.Controller.Remoting
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using QuaveRen.Server.Documents;
    using QuaveRen.Server.Caching;
    using QuaveRen.Server.Configuration;
    using QuaveRen.Server.Diagnostics;
    using QuaveRen.Server.Execution;
    using QuaveRen.Server.Implementation;
    using QuaveRen.Server.Journal;
    using QuaveRen.Server.Licensing;
    using QuaveRen.Server.Remoting.Controller;
    using QuaveRen.Server.Scheduling;
    using QuaveRen.Server.Security;
    using QuaveRen.Server.Servicing;
    using TeslaDb.Common;

    /// <summary>
    /// Contains the implementation of the Controller service.
    /// </summary>
    [System.ServiceModel.ServiceBehavior(
        Name = "ControllerService", 
        Namespace = "http://schemas.vendor.example/quaverenserver", 
        InstanceContextMode = System.ServiceModel.InstanceContextMode.Single)]
    public class ControllerServiceImpl : AdapterService, IControllerService
    {
        /// <summary>
        /// Composite format strings, one per service area; the single {0} slot receives the caught
        /// exception's Message, and StackTraceMessage receives the stack trace with a leading
        /// newline so it starts on its own line.
        /// </summary>
        private const string SchedulerErrorMessage = "A scheduler error occurred. Error message: {0}";
        private const string JournalErrorMessage = "A journal error occurred. Error message: {0}";
        private const string AgentErrorMessage = "A agent error occurred. Error message: {0}";
        private const string RunnerErrorMessage = "A runner error occurred. Error message: {0}";
        private const string CacheErrorMessage = "A cache error occurred. Error message: {0}";
        private const string LicenseManagerErrorMessage = "A license manager error occurred. Error message: {0}";
        private const string ConfigurationErrorMessage = "A configuration error occurred. Error message: {0}";
        private const string SecurityProviderErrorMessage = "A security error occurred. Error message: {0}";
        private const string StackTraceMessage = "Stack trace: {0}";

        /// <summary>
        /// Initializes a new instance of the <see cref="ControllerServiceImpl"/> class.
        /// </summary>
        public ControllerServiceImpl()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ControllerServiceImpl"/> class with the specified service provider.
        /// </summary>
        /// <param name="serviceProvider">An instance of an object that will provide access to supported services. Services 
        /// are accessed through properties in this class.</param>
        public ControllerServiceImpl(QuaveRen.Server.Servicing.IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            // When the provider is also a container, the service registers itself as
            // IControllerService, so other components can get this instance from the same
            // provider; with a plain provider nothing is registered and only the base constructor
            // runs.
            var container = serviceProvider as IServiceContainer;
            if (container != null)
            {
                container.Insert<IControllerService>(this);
            }
        }

        #region SecurityProvider
        /// <summary>
        /// Passes the credentials and custom value to ISecurityProvider.CreateToken and returns the
        /// token string it produces unchanged.
        /// </summary>
        public string CreateToken(string username, string password, string custom)
        {
            // The password is replaced by the literal "<password>" in the traced argument list, so
            // the real password is never handed to the trace block, while the username and custom
            // value are passed as given.
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(CreateToken), new object[] { username, "<password>", custom }))
            {
                try
                {
                    return With<ISecurityProvider, string>(x => x.CreateToken(username, password, custom));
                }
                catch (Exception e)
                {
                    // The same three steps close every method here: log the message at error
                    // level, log the stack trace at information level, then use a bare throw so
                    // the original exception and its stack trace reach the caller unchanged.
                    DiagContext.Controller.TraceError(SecurityProviderErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns whatever boolean ISecurityProvider.ValidateToken gives for the token; any
        /// exception from the provider is logged and rethrown rather than turned into false.
        /// </summary>
        public bool ValidateToken(string token)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(ValidateToken), new object[] { token }))
            {
                try
                {
                    return With<ISecurityProvider, bool>(x => x.ValidateToken(token));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(SecurityProviderErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// Hands the token to ISecurityProvider.DisposeToken and returns nothing.
        /// </summary>
        public void DisposeToken(string token)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(DisposeToken), new object[] { token }))
            {
                try
                {
                    With<ISecurityProvider>(x => x.DisposeToken(token));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(SecurityProviderErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// Roles travel as one string in both directions: the incoming string is turned into the
        /// provider's role form with DeserializeRoles, filtered for the token's user, and the
        /// result is turned back into a string with SerializeRoles before it is returned.
        /// </summary>
        public string FilterRoles(string token, string roles)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(FilterRoles), new object[] { token, roles }))
            {
                try
                {
                    return With<ISecurityProvider, string>(x => x.FilterRoles(token, roles.DeserializeRoles()).SerializeRoles());
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(SecurityProviderErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the provider's UserDescription for the token as is, with no conversion.
        /// </summary>
        public UserDescription GetUserDescription(string token)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(GetUserDescription), new object[] { token }))
            {
                try
                {
                    return With<ISecurityProvider, UserDescription>(x => x.GetUserDescription(token));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(SecurityProviderErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// The context the provider returns for the token is serialized into a string before it is
        /// sent back to the caller.
        /// </summary>
        public string GetUserContext(string token)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(GetUserContext), new object[] { token }))
            {
                try
                {
                    return With<ISecurityProvider, string>(x => x.GetUserContext(token).Serialize());
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(SecurityProviderErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// Takes no token; the provider's admin context is serialized to a string the same way as
        /// the user context.
        /// </summary>
        public string GetAdminContext()
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(GetAdminContext)))
            {
                try
                {
                    return With<ISecurityProvider, string>(x => x.GetAdminContext().Serialize());
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(SecurityProviderErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the provider's sequence of context keys as it is, with no copy made here.
        /// </summary>
        public IEnumerable<string> GetUserContextKeys()
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(GetUserContextKeys)))
            {
                try
                {
                    return With<ISecurityProvider, IEnumerable<string>>(x => x.GetUserContextKeys());
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(SecurityProviderErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the provider's salt string for the token without changing it.
        /// </summary>
        public string GetCacheKeySalt(string token)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(GetCacheKeySalt), new object[] { token }))
            {
                try
                {
                    return With<ISecurityProvider, string>(x => x.GetCacheKeySalt(token));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(SecurityProviderErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }
        #endregion SecurityProvider
        #region Scheduler
        /// <summary>
        /// Only the query goes to the trace block; the token is used for the lookup but left out of
        /// the traced arguments.
        /// </summary>
        public PolicyQueryResult SelectPolicies(string token, PolicyQuery query)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(SelectPolicies), new object[] { query }))
            {
                try
                {
                    // Both querying and access filtering are left to ScheduleQueryImpl.Select,
                    // which receives the service provider and the token along with the query.
                    return ScheduleQueryImpl.Select(ServiceProvider, token, query);
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(SchedulerErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }
        /// <summary>
        /// Creates a scheduler policy from the contract and returns its new id; for report policies
        /// it also stores a report-schedule document under the same id.
        /// </summary>
        public Guid InsertPolicy(string token, Policy policy)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(InsertPolicy), new object[] { policy }))
            {
                try
                {
                    // The token is resolved to a user and the insert is checked before the
                    // scheduler is touched, so anything these calls raise stops the method before
                    // a policy or document is created.
                    var user = AuthorizationImpl.ResolveAuthorizedUser(ServiceProvider, token);
                    AuthorizationImpl.DenyInsert(ServiceProvider, user, policy);

                    return With<IScheduler, Guid>(x =>
                    {
                        // The new policy's id is copied onto the incoming contract before the
                        // report schedule is built, so the document carries the id that
                        // UpdateReportSchedule and DeletePolicy later pass, as
                        // policy.Id.ToString(), to FindSchedule.
                        var p = x.Create();
                        if (policy.PolicyType == PolicyType.Report)
                        {
                            policy.Id = p.Id;
                            // The report-schedule document is written and applied before p.Save
                            // runs, so an exception from Save comes after that document has
                            // already been committed.
                            InsertReportSchedule(policy, user);
                        }
                        p.FromDataContract(policy);
                        p.Save();
                        return p.Id;
                    });
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(SchedulerErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// Opens a document session as the given user, inserts the report schedule converted from
        /// the policy, and applies the change before the session is disposed.
        /// </summary>
        private void InsertReportSchedule(Policy policy, IUser user)
        {
            IDocumentEngine documentEngine = ServiceProvider.Get<IDocumentEngine>();
            using (var session = documentEngine.OpenSession(user))
            {
                session.Insert(ConvertPolicy.ToReportSchedule(policy));
                session.ApplyChanges();
            }
        }

        /// <summary>
        /// Applies a changed policy contract to the stored scheduler policy, and for report
        /// policies to its report-schedule document as well.
        /// </summary>
        public void UpdatePolicy(string token, Policy policy)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(UpdatePolicy), new object[] { policy }))
            {
                try
                {
                    var user = AuthorizationImpl.ResolveAuthorizedUser(ServiceProvider, token);
                    // This first check is made on the contract the caller sent, before the stored
                    // policy is read.
                    AuthorizationImpl.DenyAccess(ServiceProvider, user, policy);

                    With<IScheduler>(x =>
                    {
                        var p = x.Select(new PolicyInstanceQuery(policy.Id));
                        // Access is also checked on the stored policy before anything is changed.
                        AuthorizationImpl.DenyAccess(ServiceProvider, user, p.ToDataContract());
                        // Whether a report schedule is updated depends on the PolicyType of the
                        // incoming contract, not of the stored policy.
                        if (policy.PolicyType == PolicyType.Report)
                        {
                            UpdateReportSchedule(policy, user);
                        }                       
                        // The stored policy is overwritten from the contract and saved only after
                        // any report-schedule update has been applied.
                        p.FromDataContract(policy);
                        p.Save();
                    });
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(SchedulerErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// Finds the report-schedule document by the policy id in string form and copies seven
        /// fields from a freshly converted schedule onto it; fields of the stored document that are
        /// not assigned here keep their stored values.
        /// </summary>
        private void UpdateReportSchedule(Policy policy, IUser user)
        {
            IDocumentEngine documentEngine = ServiceProvider.Get<IDocumentEngine>();
            using (var session = documentEngine.OpenSession(user))
            {
                // The lookup key is the same policy.Id.ToString() value under which InsertPolicy
                // stored the document.
                var docEnv = session.FindSchedule(policy.Id.ToString());
                ReportSchedule reportSchedule = ConvertPolicy.ToReportSchedule(policy);
                docEnv.Value.TemplateId = reportSchedule.TemplateId;
                docEnv.Value.Distribution = reportSchedule.Distribution;
                docEnv.Value.Enabled = reportSchedule.Enabled;
                docEnv.Value.Name = reportSchedule.Name;
                docEnv.Value.ReportParameters = reportSchedule.ReportParameters;
                docEnv.Value.DocumentFormat = reportSchedule.DocumentFormat;
                docEnv.Value.ModifiedBy = reportSchedule.ModifiedBy;
                // The document is written back under its own envelope id, and ApplyChanges commits
                // it before the session closes.
                session.Update(docEnv.Id, docEnv.Value);
                session.ApplyChanges();
            }
        }

        /// <summary>
        /// Removes a policy by id, together with its report-schedule document when the stored
        /// policy is a report.
        /// </summary>
        public void DeletePolicy(string token, Guid id)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(DeletePolicy), new object[] { id }))
            {
                try
                {
                    var user = AuthorizationImpl.ResolveAuthorizedUser(ServiceProvider, token);

                    With<IScheduler>(x =>
                    {
                        // When no policy exists for the id, the lambda does nothing, so deleting
                        // an unknown id returns normally without an error.
                        var policy = x.Select(new PolicyInstanceQuery(id));
                        if (policy != null)
                        {
                            var dataContract = policy.ToDataContract();
                            // The access check runs against the stored policy converted to a
                            // contract, because the caller sends only an id.
                            AuthorizationImpl.DenyAccess(ServiceProvider, user, dataContract);
                            if (policy.PolicyType == PolicyType.Report)
                            {
                                // For report policies the document is deleted and applied first,
                                // and the scheduler policy is destroyed only after that.
                                IDocumentEngine documentEngine = ServiceProvider.Get<IDocumentEngine>();
                                using (var session = documentEngine.OpenSession(user))
                                {
                                    var docEnv = session.FindSchedule(policy.Id.ToString());
                                    session.Delete(docEnv.Id);
                                    session.ApplyChanges();
                                }
                            }
                            x.Destroy(policy);
                        }
                    });
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(SchedulerErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }
        #endregion Scheduler
        #region Journal

        /// <summary>
        /// Passes the query straight to IJournal.Select and returns its result contract.
        /// </summary>
        public JournalEntryQueryResult SelectJournalEntries(JournalEntryQuery query)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(SelectJournalEntries), new object[] { query }))
            {
                try
                {
                    return With<IJournal, JournalEntryQueryResult>(x => x.Select(query));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(JournalErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// Converts the entry contract, enqueues it on the job queue, and returns the new id
        /// together with the accession code that Enqueue hands back through its out parameter.
        /// </summary>
        public JournalEntryHandle InsertJournalEntry(JournalEntry entry)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(InsertJournalEntry), new object[] { entry }))
            {
                try
                {
                    return With<IJobQueue, JournalEntryHandle>(
                        x =>
                        {
                            string accessionCode;
                            var id = x.Enqueue(entry.FromDataContract(), out accessionCode);
                            return new JournalEntryHandle { Id = id, AccessionCode = accessionCode };
                        });
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(JournalErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// Replaces an entry rather than editing it in place: the old entry is dequeued and the
        /// converted contract is enqueued as a new job.
        /// </summary>
        public JournalEntryHandle UpdateJournalEntry(JournalEntry entry)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(UpdateJournalEntry), new object[] { entry }))
            {
                try
                {
                    return With<IJobQueue, JournalEntryHandle>(
                        x =>
                        {
                            // Dequeue runs before Enqueue, so an exception from Enqueue comes
                            // after the old entry has been taken off the queue.
                            x.Dequeue(entry.Id);
                            string accessionCode;
                            var id = x.Enqueue(entry.FromDataContract(), out accessionCode);
                            // The returned id comes from Enqueue, so callers must use the id in
                            // the returned handle instead of the one they sent.
                            return new JournalEntryHandle { Id = id, AccessionCode = accessionCode };
                        });
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(JournalErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// Only the handle's Id is passed to Dequeue; its AccessionCode plays no part.
        /// </summary>
        public void DeleteJournalEntry(JournalEntryHandle handle)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(DeleteJournalEntry), new object[] { handle }))
            {
                try
                {
                    With<IJobQueue>(x => x.Dequeue(handle.Id));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(JournalErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        #endregion Journal
        #region Agent

        public IEnumerable<AgentState> QueryAgentStates()
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(QueryAgentStates)))
            {
                try
                {
                    // The query expression wraps the provider's states in a LINQ Select, which
                    // runs lazily, so the states are read when the caller enumerates the result,
                    // after the trace block and the try block have ended.
                    return With<IAgentStateProvider, IEnumerable<AgentState>>(x => from state in x.QueryStates() select state);
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(AgentErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// Registers the agent through IAgentReception and returns the registration converted to
        /// its contract form.
        /// </summary>
        public AgentRegistration Register(AgentState agentState)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(Register), new object[] { agentState }))
            {
                try
                {
                    return With<IAgentReception, AgentRegistration>(x => x.Register(agentState).ToDataContract());
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(AgentErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// Forwards an agent's state to IAgentReception.Notify; an agent that has not registered
        /// gets a typed fault back.
        /// </summary>
        public void Notify(AgentState agentState)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(Notify), new object[] { agentState }))
            {
                try
                {
                    With<IAgentReception>(x =>
                    {
                        try
                        {
                            x.Notify(agentState);
                        }
                        catch (AgentIsNotRegisteredException)
                        {
                            // AgentIsNotRegisteredException is turned into
                            // FaultException<AgentIsNotRegisteredFault> so the remote caller
                            // receives a declared fault it can catch by type; any other exception
                            // passes through unchanged.
                            throw new System.ServiceModel.FaultException<AgentIsNotRegisteredFault>(new AgentIsNotRegisteredFault());
                        }
                    });
                }
                catch (Exception e)
                {
                    // The fault thrown inside the lambda is caught here too, logged as an agent
                    // error, and rethrown as the same fault object.
                    DiagContext.Controller.TraceError(AgentErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// Only the agent state goes to the trace block; the registration is converted from its
        /// contract and passed to IAgentReception.Unregister along with the state.
        /// </summary>
        public void Unregister(AgentRegistration registration, AgentState agentState)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(Unregister), new object[] { agentState }))
            {
                try
                {
                    With<IAgentReception>(x =>
                    {
                        try
                        {
                            x.Unregister(registration.FromDataContract(), agentState);
                        }
                        catch (AgentIsNotRegisteredException)
                        {
                            // Same translation as in Notify: a missing registration reaches the
                            // caller as AgentIsNotRegisteredFault.
                            throw new System.ServiceModel.FaultException<AgentIsNotRegisteredFault>(new AgentIsNotRegisteredFault());
                        }
                    });
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(AgentErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        #endregion Agent
        #region TaskProvider

        /// <summary>
        /// Fetches the task with the given id from ITaskProvider and returns it converted to a data
        /// contract.
        /// </summary>
        public Task TakeTask(Guid id)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(TakeTask), new object[] { id }))
            {
                try
                {
                    return With<ITaskProvider, Task>(x => x.TakeTask(id).ToDataContract());
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(RunnerErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        public void TaskProgress(Guid id, int progressPercentage)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(TaskProgress), new object[] { id, progressPercentage }))
            {
                try
                {
                    // Progress, completion and failure all look the task up by id again through
                    // TakeTask and then call the matching method on the object it returns.
                    With<ITaskProvider>(x => x.TakeTask(id).Progress(progressPercentage));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(RunnerErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// The id and the cancelled flag are traced, but the result bytes are not.
        /// </summary>
        public void TaskComplete(Guid id, bool cancelled, byte[] data)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(TaskComplete), new object[] { id, cancelled }))
            {
                try
                {
                    // The byte array is deserialized into an ITaskResult before Complete is called
                    // with the cancelled flag.
                    With<ITaskProvider>(x => x.TakeTask(id).Complete(cancelled, TaskProviderExtension.FromDataContract<ITaskResult>(data)));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(RunnerErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        public void TaskFail(Guid id, byte[] data)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(TaskFail), new object[] { id }))
            {
                try
                {
                    // The failure payload is deserialized into an ITaskResult the same way as the
                    // completion payload.
                    With<ITaskProvider>(x => x.TakeTask(id).Fail(data.FromDataContract<ITaskResult>()));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(RunnerErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }
        #endregion TaskProvider
        #region CacheProvider

        /// <summary>
        /// Registers an agent cache under the key through ICacheController, converting the
        /// expiration and cache contracts first; the priority is passed as given.
        /// </summary>
        public void RegisterCache(string key, CacheItemPriority priority, Expiration expiration, AgentCache cache)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(RegisterCache), new object[] { key, priority, expiration, cache }))
            {
                try
                {
                    With<ICacheController>(x => x.Register(key, priority, expiration.FromDataContract(), cache.FromDataContract()));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(CacheErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// Looks up a cache by key through ICacheProvider.
        /// </summary>
        public Cache LookupCache(string key)
        {
            // The trace block is labeled "GetCache" instead of taking its name from nameof.
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "GetCache", new object[] { key }))
            {
                try
                {
                    return With<ICacheProvider, Cache>(x =>
                    {
                        // The null-conditional operator means that a null from Lookup is returned
                        // to the caller as null instead of raising an exception.
                        return x.Lookup(key)?.ToDataContract();
                    });
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(CacheErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// Only the key is traced; the cache contract is converted and passed with the key to
        /// ICacheController.Unregister.
        /// </summary>
        public void UnregisterCache(string key, AgentCache cache)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(UnregisterCache), new object[] { key }))
            {
                try
                {
                    With<ICacheController>(x => x.Unregister(key, cache.FromDataContract()));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(CacheErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        #endregion CacheProvider
        #region Configuration

        /// <summary>
        /// Returns the key/value settings of the section exactly as IConfiguration.Get gives them.
        /// </summary>
        public IDictionary<string, string> GetConfiguration(ConfigurationSection section)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(GetConfiguration), new object[] { section }))
            {
                try
                {
                    return With<IConfiguration, IDictionary<string, string>>(x => x.Get(section));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(ConfigurationErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// Hands the whole dictionary for the section to IConfiguration.Set; the section and all
        /// settings appear in the trace.
        /// </summary>
        public void SetConfiguration(ConfigurationSection section, IDictionary<string, string> settings)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(SetConfiguration), new object[] { section, settings }))
            {
                try
                {
                    With<IConfiguration>(x => x.Set(section, settings));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(ConfigurationErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        #endregion Configuration
        #region LicenseManager

        /// <summary>
        /// Returns the license manager's list of licenses without changing it.
        /// </summary>
        public IEnumerable<LicenseInfo> GetLicenses()
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "GetLicenses"))
            {
                try
                {
                    return With<ILicenseManager, IEnumerable<LicenseInfo>>(x => x.GetLicenses());
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(LicenseManagerErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        public string GetActivationKey(string serialKey)
        {
            // The serial key is traced only as the literal "<serial key>", so its value is never
            // handed to the trace block.
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(GetActivationKey), new object[] { "<serial key>" }))
            {
                try
                {
                    return With<ILicenseManager, string>(x => x.GetActivationKey(serialKey));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(LicenseManagerErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// Only the serial-key placeholder is traced; the activation and license keys are left out
        /// of the trace entirely, and all three are passed to ILicenseManager.AddLicense.
        /// </summary>
        public void AddLicense(string serialKey, string activationKey, string licenseKey)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(AddLicense), new object[] { "<serial key>" }))
            {
                try
                {
                    With<ILicenseManager>(x => x.AddLicense(serialKey, activationKey, licenseKey));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(LicenseManagerErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// Removes the license for the serial key, which is traced as the same placeholder.
        /// </summary>
        public void RemoveLicense(string serialKey)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(RemoveLicense), new object[] { "<serial key>" }))
            {
                try
                {
                    With<ILicenseManager>(x => x.RemoveLicense(serialKey));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(LicenseManagerErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the manager's license status for the subject id without conversion.
        /// </summary>
        public LicenseStatus GetLicenseStatus(Guid subjectId)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(GetLicenseStatus), new object[] { subjectId }))
            {
                try
                {
                    return With<ILicenseManager, LicenseStatus>(x => x.GetLicenseStatus(subjectId));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(LicenseManagerErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the manager's license info for the subject id without conversion.
        /// </summary>
        public LicenseInfo GetLicenseInfo(Guid subjectId)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(GetLicenseInfo), new object[] { subjectId }))
            {
                try
                {
                    return With<ILicenseManager, LicenseInfo>(x => x.GetLicenseInfo(subjectId));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(LicenseManagerErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// Activates the subject through ILicenseManager.Activate; the subject id is traced.
        /// </summary>
        public void Activate(Guid subjectId)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(Activate), new object[] { subjectId }))
            {
                try
                {
                    With<ILicenseManager>(x => x.Activate(subjectId));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(LicenseManagerErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// The opposite of Activate: passes the subject id to ILicenseManager.Deactivate, with the
        /// same error logging and rethrow.
        /// </summary>
        public void Deactivate(Guid subjectId)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), nameof(Deactivate), new object[] { subjectId }))
            {
                try
                {
                    With<ILicenseManager>(x => x.Deactivate(subjectId));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(LicenseManagerErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        #endregion LicenseManager
    }
}
