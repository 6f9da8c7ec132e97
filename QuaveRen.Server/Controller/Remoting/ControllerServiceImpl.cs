/*
 * Exposes the controller's remote operations as a single WCF service object and passes each call
 * on to a server-side service: the security provider, scheduler, journal, job queue, agent
 * reception and state provider, cache controller and provider, configuration and license manager.
 * Most operations reach their service through the base class's With helper, which takes the
 * service type as a type argument and runs a lambda against it. Every public operation follows the
 * same path: open a MethodTraceBlock, make the call inside try, and on any exception trace its
 * message and stack trace to the controller diagnostics before rethrowing it. The policy
 * operations do more: they resolve the caller from a token, check access, and keep a report
 * schedule document in step with the scheduler's policy instance. Because the behavior sets
 * InstanceContextMode.Single, one instance serves all calls, and the class itself declares only
 * constant fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.ServiceModel;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Security;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Storage;
using TeslaDb.Common;
using QuaveRen.Server.Remoting.Extensions;
using CacheItemPriority = QuaveRen.Server.Caching.CacheItemPriority;
using ConfigurationSection = QuaveRen.Server.Remoting.Controller.ConfigurationSection;
using Expiration = QuaveRen.Server.Remoting.Runner.Expiration;
using JournalEntry = QuaveRen.Server.Remoting.Controller.JournalEntry;
using PolicyInstanceQuery = QuaveRen.Server.Implementation.PolicyInstanceQuery;
using QuaveRen.Server.Controller.Management;

namespace QuaveRen.Server.Controller.Remoting
{
    /// <summary>
    /// Class references to services that host controller application.
    /// </summary>
    [ServiceBehavior(
        Name = "ControllerService",
        Namespace = "http://schemas.datadynamics.com/quaverenserver",
        InstanceContextMode = InstanceContextMode.Single
    )]
    public class ControllerServiceImpl : AdapterService,
        IControllerService
    {
        #region Members

        /// <summary>
        /// Format strings for the error traces. The single {0} receives the exception message, so a
        /// failed scheduler call whose message is "timeout" traces "A scheduler error occurred.
        /// Error message: timeout". Each region of operations uses its own string, so the trace
        /// shows which service the failure came from.
        /// </summary>
        private const string SchedulerErrorMessage = "A scheduler error occurred. Error message: {0}";
        private const string JournalErrorMessage = "A journal error occurred. Error message: {0}";
        private const string AgentErrorMessage = "A agent error occurred. Error message: {0}";
        private const string RunnerErrorMessage = "A runner error occurred. Error message: {0}";
        private const string CacheErrorMessage = "A cache error occurred. Error message: {0}";
        private const string LicenseManagerErrorMessage = "A license manager error occurred. Error message: {0}";
        private const string ConfigurationErrorMessage = "A configuration error occurred. Error message: {0}";
        private const string SecurityProviderErrorMessage = "A security error occurred. Error message: {0}";
        /// <summary>
        /// Used for a second trace at information level. The catch blocks put a newline before the
        /// stack trace, so the trace text starts on its own line after "Stack trace: ".
        /// </summary>
        private const string StackTraceMessage = "Stack trace: {0}";

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ControllerServiceImpl"/> class.
        /// </summary>
        public ControllerServiceImpl()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ControllerServiceImpl"/> class
        /// and registers it in the service container when one is given.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        public ControllerServiceImpl(QuaveRen.Server.Servicing.IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            // A provider can take registrations only if it is also an IServiceContainer. For any
            // other provider the as cast yields null, and the instance is built but not
            // registered.
            IServiceContainer container = serviceProvider as IServiceContainer;

            if (container != null)
            {
                // Registering this instance under IControllerService lets code that resolves that
                // interface from the same container reach this exact object. Under
                // InstanceContextMode.Single that is also the object serving remote calls, if the
                // host uses this instance.
                container.Insert<IControllerService>(this);
            }
        }

        #endregion

        #region Security Provider

        /// <summary>
        /// Creates authentication token.
        /// </summary>
        /// <param name="username">The user name.</param>
        /// <param name="password">The password.</param>
        /// <param name="custom">The custom authentication parameters.</param>
        /// <returns>Authentication token.</returns>
        /// <exception cref="ArgumentException">
        /// Throws if username is null or empty.
        /// </exception>
        /// <exception cref="SecurityException">
        /// Throws if user cannot be authenticated.
        /// </exception>
        public string CreateToken(string username, string password, string custom)
        {
            // The literal "<password>" is passed in place of the password argument, so the real
            // password never reaches the trace block. The username and the custom parameters are
            // traced as given.
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "CreateToken", username, "<password>", custom))
            {
                try
                {
                    // The security provider's token is returned to the remote caller unchanged.
                    return With<ISecurityProvider, string>(x => x.CreateToken(username, password, custom));
                }
                catch (Exception e)
                {
                    // The message is traced as an error and the stack trace as information. A bare
                    // throw then rethrows the same exception object with its original stack, so
                    // the caller still sees the provider's own failure rather than a wrapper.
                    DiagContext.Controller.TraceError(SecurityProviderErrorMessage, e.Message);
                    DiagContext.Controller.TraceInformation(StackTraceMessage, Environment.NewLine + e.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// Validates specified security token.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <returns>True if token is valid.</returns>
        /// <exception cref="ArgumentException">
        /// Throws if token is null or empty.
        /// </exception>
        public bool ValidateToken(string token)
        {
            // Unlike the password in CreateToken, the token itself is passed to the trace block.
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "ValidateToken", token))
            {
                try
                {
                    // The provider's answer is returned as is. Validation itself happens in the
                    // security provider.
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
        /// Removes authentication token.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <exception cref="ArgumentException">
        /// Throws if token is null or empty.
        /// </exception>
        public void DisposeToken(string token)
        {
            // Same trace-and-rethrow pattern as the other security operations, but with no result
            // value.
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "DisposeToken", token))
            {
                try
                {
                    // This form of With takes a lambda that returns nothing, because DisposeToken
                    // has no result to pass back.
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
        /// Gets user roles.
        /// </summary>
        /// <param name="token">The authentication token.</param>
        /// <param name="roles">The roles.</param>
        /// <returns>The long name and description of roles.</returns>
        /// <exception cref="ArgumentException">
        /// Throws if token is null or empty.
        /// </exception>
        public string FilterRoles(string token, string roles)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "FilterRoles", token, roles))
            {
                try
                {
                    // Roles travel over the wire as a string. They are deserialized with
                    // RoleExtesions.DeserializeRoles, filtered by the provider for the token's
                    // user, and serialized back with SerializeRoles. The caller therefore sends
                    // and receives the same string form.
                    return With<ISecurityProvider, string>(
                        x => x.FilterRoles(token, RoleExtesions.DeserializeRoles(roles)).SerializeRoles()
                    );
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
        /// Returns user context description object.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <returns>User context description object.</returns>
        /// <exception cref="ArgumentException">
        /// Throws if token is null or empty.
        /// </exception>
        public UserDescription GetUserDescription(string token)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "GetUserDescription", token))
            {
                try
                {
                    // The UserDescription comes back as the provider builds it; unlike
                    // GetUserContext, it is not serialized here.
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
        /// Returns user context object.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <returns>User context object.</returns>
        /// <exception cref="ArgumentException">
        /// Throws if token is null or empty.
        /// </exception>
        /// <exception cref="SecurityException">
        /// Throws if user context was not setup properly, for example the roles are not in the predefined list.
        /// </exception>
        public string GetUserContext(string token)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "GetUserContext", token))
            {
                try
                {
                    // The provider returns a context object, and Serialize turns it into the
                    // string sent to the remote caller. If the provider throws while building the
                    // context, Serialize is never reached.
                    return With<ISecurityProvider, string>(
                        x => x.GetUserContext(token).Serialize()
                    );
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
        /// Returns user context object with administration rights.
        /// </summary>
        /// <returns>User context object with administration rights.</returns>
        public string GetAdminContext()
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "GetAdminContext"))
            {
                try
                {
                    // No token is involved. The admin context comes straight from the provider and
                    // is serialized the same way as the result of GetUserContext.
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
        /// Returns list of either roles or predefined roles.
        /// </summary>
        /// <returns>The user context keys.</returns>
        public IEnumerable<string> GetUserContextKeys()
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "GetUserContextKeys"))
            {
                try
                {
                    // The sequence is returned exactly as the provider produces it, without
                    // copying or projection.
                    return With<ISecurityProvider, IEnumerable<string>>(
                        x => x.GetUserContextKeys()
                        );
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
        /// Returns salt for key distinct caching.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <returns>The salt.</returns>
        /// <exception cref="ArgumentException">
        /// Throws if token is null or empty.
        /// </exception>
        public string GetCacheKeySalt(string token)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "GetCacheKeySalt", token))
            {
                try
                {
                    // The salt comes straight from the provider for this token.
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
        #endregion

        #region Report Scheduling

        /// <summary>
        /// Selects policies.
        /// </summary>
        /// <param name="token">The authentication token.</param>
        /// <param name="query">The query.</param>
        /// <returns>The policy query result.</returns>
        /// <exception cref="SendException">
        /// The send exception.
        /// </exception>
        public PolicyQueryResult SelectPolicies(string token, PolicyQuery query)
        {
            // Only the query is passed to the trace block; the token is not.
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "SelectPolicies", query))
            {
                try
                {
                    // Unlike the other operations, this one does not go through With.
                    // ScheduleQueryImpl.Select receives the service provider and the token along
                    // with the query, and its result is returned directly.
                    return ScheduleQueryImpl.Select(ServiceProvider, token, query);
                }
                catch (Exception e)
                {
                    // Scheduler operations build the full message with string.Format before
                    // tracing it. The resulting text has the same shape as in the security region.
                    DiagContext.Controller.TraceError(string.Format(SchedulerErrorMessage, e.Message));
                    DiagContext.Controller.TraceInformation(string.Format(StackTraceMessage,
                        Environment.NewLine + e.StackTrace));
                    throw;
                }
            }
        }

        /// <summary>
        /// Inserts policy.
        /// </summary>
        /// <param name="token">The authentication token.</param>
        /// <param name="policy">The policy.</param>
        /// <returns>Primary key of inserted policy.</returns>
        public Guid InsertPolicy(string token, Policy policy)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "InsertPolicy", policy))
            {
                try
                {
                    // The token is turned into a user, and DenyInsert checks that user against the
                    // policy before any scheduler work starts. If either call throws, no policy
                    // instance is created.
                    IUser user = AuthorizationImpl.ResolveAuthorizedUser(ServiceProvider, token);

                    AuthorizationImpl.DenyInsert(ServiceProvider, user, policy);

                    return
                        With<IScheduler, Guid>(x =>
                        {
                            // Create supplies a new instance whose Id becomes the key returned to
                            // the caller.
                            IPolicy instance = x.Create();

                            if (policy.PolicyType == PolicyType.ReportPolicy)
                            {
                                // For report policies the incoming policy takes the new instance's
                                // Id before the schedule document is built from it. The conversion
                                // in InsertReportSchedule therefore sees the same Id the instance
                                // has, and UpdatePolicy and DeletePolicy later find the schedule
                                // by the string form of this Id.
                                policy.Id = instance.Id;
                                InsertReportSchedule(policy, user);
                            }

                            // This copy happens after the schedule insert. If InsertReportSchedule
                            // throws, the instance is never saved; if Save throws, the schedule
                            // document that was already applied stays in place.
                            instance.FromDataContract(policy);
                            instance.Save();

                            return instance.Id;
                        });
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(string.Format(SchedulerErrorMessage, e.Message));
                    DiagContext.Controller.TraceInformation(string.Format(StackTraceMessage,
                        Environment.NewLine + e.StackTrace));
                    throw;
                }
            }
        }

        /// <summary>
        /// Writes the report schedule document for a policy in a session opened as the given user,
        /// then commits it with ApplyChanges in the same session. The using block disposes the
        /// session whether or not the insert or the commit succeeds.
        /// </summary>
        private void InsertReportSchedule(Policy policy, IUser user)
        {
            using (IDocumentSession session = ServiceProvider.Get<IDocumentEngine>().OpenSession(user))
            {
                session.Insert(policy.ToReportSchedule());
                session.ApplyChanges();
            }
        }

        /// <summary>
        /// Updates report policy.
        /// </summary>
        /// <param name="token">The authentication token.</param>
        /// <param name="policy">The policy.</param>
        /// <exception cref="SendException">
        /// The send exception.
        /// </exception>
        public void UpdatePolicy(string token, Policy policy)
        {
            // The whole incoming policy is passed to the trace block, not the token.
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "UpdatePolicy", policy))
            {
                try
                {
                    // Access is checked twice: here against the policy the caller sent, and inside
                    // the scheduler lambda against the stored instance. Both the new content and
                    // the stored policy must therefore pass before anything is written.
                    IUser user = AuthorizationImpl.ResolveAuthorizedUser(ServiceProvider, token);
                    
                    AuthorizationImpl.DenyAccess(ServiceProvider, user, policy);

                    With<IScheduler>(x =>
                    {
                        // The stored instance is looked up by the Id of the incoming policy, so
                        // the caller chooses which policy to change through that Id.
                        IPolicy instance = x.Select(new PolicyInstanceQuery(policy.Id));
                        AuthorizationImpl.DenyAccess(ServiceProvider, user, instance.ToDataContract());

                        // This branch follows the incoming policy's type, not the type of the
                        // stored instance.
                        if (policy.PolicyType == PolicyType.ReportPolicy)
                        {
                            using (IDocumentSession session = ServiceProvider.Get<IDocumentEngine>().OpenSession(user))
                            {
                                // The lookup uses the string form of the policy Id, the same key
                                // InsertPolicy established.
                                IDocumentEnvelope<ReportSchedule> schedule =
                                    session.FindSchedule(policy.Id.ToString());

                                if (schedule != null)
                                {
                                    // The chosen fields are copied onto the stored envelope value,
                                    // written back under the envelope's own Id, and committed
                                    // before the scheduler instance is touched.
                                    UpdateReportSchedule(schedule, policy);
                                    session.Update(schedule.Id, schedule.Value);
                                    session.ApplyChanges();
                                }
                                else
                                {
                                    // A report policy with no schedule document is removed from
                                    // the scheduler, and the lambda returns early. The caller's
                                    // changes are not saved and no error is raised, so the update
                                    // ends as a deletion.
                                    x.Destroy(instance);
                                    return;
                                }
                            }
                        }

                        // This line is reached by non-report policies and by report policies whose
                        // schedule was updated. The stored instance is overwritten from the data
                        // contract and saved.
                        instance.FromDataContract(policy);
                        instance.Save();
                    });
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(string.Format(SchedulerErrorMessage, e.Message));
                    DiagContext.Controller.TraceInformation(string.Format(StackTraceMessage,
                        Environment.NewLine + e.StackTrace));
                    throw;
                }
            }
        }

        /// <summary>
        /// Builds a fresh schedule from the policy and copies only the fields listed below onto the
        /// stored schedule. Any field not assigned here keeps its stored value, so the stored
        /// document's other data survives the update.
        /// </summary>
        private static void UpdateReportSchedule(IDocumentEnvelope<ReportSchedule> schedule, Policy policy)
        {
            ReportSchedule updatedSchedule = policy.ToReportSchedule();

            schedule.Value.TemplateId = updatedSchedule.TemplateId;
            schedule.Value.Distribution = updatedSchedule.Distribution;
            schedule.Value.Enabled = updatedSchedule.Enabled;
            schedule.Value.Name = updatedSchedule.Name;
            schedule.Value.ReportParameters = updatedSchedule.ReportParameters;
            schedule.Value.DocumentFormat = updatedSchedule.DocumentFormat;
            schedule.Value.ModifiedBy = updatedSchedule.ModifiedBy;
            schedule.Value.PrinterOptions = updatedSchedule.PrinterOptions;
            schedule.Value.ScheduleType = updatedSchedule.ScheduleType;
        }

        /// <summary>
        /// Deletes policy.
        /// </summary>
        /// <param name="token">The authentication token.</param>
        /// <param name="id">The policy id.</param>
        /// <exception cref="SendException">
        /// The send exception.
        /// </exception>
        public void DeletePolicy(string token, Guid id)
        {
            // Only the id is traced, and access cannot be checked until the stored instance is
            // loaded.
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "DeletePolicy", id))
            {
                try
                {
                    IUser user = AuthorizationImpl.ResolveAuthorizedUser(ServiceProvider, token);

                    With<IScheduler>(x =>
                    {
                        // If nothing is found, the lambda does nothing. Deleting an unknown id
                        // therefore completes without error.
                        IPolicy instance = x.Select(new PolicyInstanceQuery(id));

                        if (instance != null)
                        {
                            // The caller sends only an id, so access is checked against the stored
                            // instance converted to its data contract.
                            AuthorizationImpl.DenyAccess(ServiceProvider, user, instance.ToDataContract());

                            // Here the branch uses the stored instance's type, because no incoming
                            // policy exists.
                            if (instance.PolicyType == PolicyType.ReportPolicy)
                            {
                                using (IDocumentSession session = ServiceProvider.Get<IDocumentEngine>().OpenSession(user))
                                {
                                    IDocumentEnvelope<ReportSchedule> schedule =
                                        session.FindSchedule(instance.Id.ToString());

                                    // A missing schedule document is skipped, and the instance is
                                    // still destroyed below.
                                    if (schedule != null)
                                    {
                                        session.Delete(schedule.Id);
                                        session.ApplyChanges();
                                    }
                                }
                            }

                            // When a schedule document exists, it is deleted and committed before
                            // the scheduler instance is destroyed. If the document step throws,
                            // the instance remains.
                            x.Destroy(instance);
                        }
                    });
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(string.Format(SchedulerErrorMessage, e.Message));
                    DiagContext.Controller.TraceInformation(string.Format(StackTraceMessage,
                        Environment.NewLine + e.StackTrace));
                    throw;
                }
            }
        }

        #endregion

        #region Report Journal

        /// <summary>
        /// Selects journal entries.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <returns>The journal entry query result.</returns>
        /// <exception cref="SendException">
        /// The send exception.
        /// </exception>
        public JournalEntryQueryResult SelectJournalEntries(JournalEntryQuery query)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "SelectJournalEntries", query))
            {
                try
                {
                    // Reads go to IJournal, while insert, update and delete below go through
                    // IJobQueue.
                    return With<IJournal, JournalEntryQueryResult>(x => x.Select(query));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(string.Format(JournalErrorMessage, e.Message));
                    DiagContext.Controller.TraceInformation(string.Format(StackTraceMessage,
                        Environment.NewLine + e.StackTrace));
                    throw;
                }
            }
        }

        /// <summary>
        /// Inserts journal entry.
        /// </summary>
        /// <param name="entry">The journal entry.</param>
        /// <returns>Primary key of inserted entry.</returns>
        public JournalEntryHandle InsertJournalEntry(JournalEntry entry)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "InsertJournalEntry", entry))
            {
                try
                {
                    // Enqueue returns the new entry's id and hands back an accession code through
                    // its out parameter. Both go into the handle returned to the caller.
                    return With<IJobQueue, JournalEntryHandle>(x =>
                    {
                        string accessionCode;
                        // The data contract is converted to the internal entry type before it is
                        // enqueued.
                        Guid id = x.Enqueue(entry.FromDataContract(), out accessionCode);

                        return new JournalEntryHandle { Id = id, AccessionCode = accessionCode };
                    });
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(string.Format(JournalErrorMessage, e.Message));
                    DiagContext.Controller.TraceInformation(string.Format(StackTraceMessage,
                        Environment.NewLine + e.StackTrace));
                    throw;
                }
            }
        }

        /// <summary>
        /// Updates journal entry.
        /// </summary>
        /// <param name="entry">The journal entry.</param>
        /// <returns>Journal entry new handle.</returns>
        public JournalEntryHandle UpdateJournalEntry(JournalEntry entry)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "UpdateJournalEntry", entry))
            {
                try
                {
                    return With<IJobQueue, JournalEntryHandle>(x =>
                    {
                        // An update is a dequeue of the old id followed by a fresh enqueue. The
                        // returned handle therefore carries a new id and accession code, and the
                        // caller must use it in place of the old one. If Enqueue throws after
                        // Dequeue, the old entry is already gone.
                        x.Dequeue(entry.Id);

                        string accessionCode;
                        Guid id = x.Enqueue(entry.FromDataContract(), out accessionCode);

                        return new JournalEntryHandle { Id = id, AccessionCode = accessionCode };
                    });
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(string.Format(JournalErrorMessage, e.Message));
                    DiagContext.Controller.TraceInformation(string.Format(StackTraceMessage,
                        Environment.NewLine + e.StackTrace));
                    throw;
                }
            }
        }

        /// <summary>
        /// Deletes journal entry.
        /// </summary>
        /// <param name="handle">Journal entry handle.</param>
        /// <exception cref="SendException">
        /// The send exception.
        /// </exception>
        public void DeleteJournalEntry(JournalEntryHandle handle)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "DeleteJournalEntry", handle))
            {
                try
                {
                    // Only the handle's Id is used; its accession code plays no part in the
                    // removal.
                    With<IJobQueue>(x => x.Dequeue(handle.Id));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(string.Format(JournalErrorMessage, e.Message));
                    DiagContext.Controller.TraceInformation(string.Format(StackTraceMessage,
                        Environment.NewLine + e.StackTrace));
                    throw;
                }
            }
        }
        #endregion

        #region Agent Registration

        /// <summary>
        /// Queries the agent states.
        /// </summary>
        /// <returns>An instance of <see cref="IEnumerable{T}"/> representing the collection of agent states.</returns>
        /// <exception cref="SendException">The send operation fails.</exception>
        /// <exception cref="SilverlightFaultException">The queried types and members of the remote objects are not supported.</exception>
        /// <exception cref="ServerTooBusyException">The number of simultaneous requests exceeds the limitation.</exception>
        public IEnumerable<AgentState> QueryAgentStates()
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "QueryAgentStates"))
            {
                try
                {
                    // The identity Select wraps the provider's sequence in a deferred LINQ
                    // projection. QueryStates is called inside the try, but the items are produced
                    // only when the result is enumerated, after this method has returned.
                    return With<IAgentStateProvider, IEnumerable<AgentState>>(
                        x => x.QueryStates().Select(
                            state => state
                        )
                    );
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(string.Format(AgentErrorMessage, e.Message));
                    DiagContext.Controller.TraceInformation(string.Format(StackTraceMessage,
                        Environment.NewLine + e.StackTrace));
                    throw;
                }
            }
        }
        /// <summary>
        /// Registers the agent.
        /// </summary>
        /// <param name="agentState">The agent state.</param>
        /// <returns>A data contract of <see cref="AgentRegistration"/> class.</returns>
        /// <exception cref="SendException">The send operation fails.</exception>
        /// <exception cref="SilverlightFaultException">The queried types and members of the remote objects are not supported.</exception>
        /// <exception cref="ServerTooBusyException">The number of simultaneous requests exceeds the limitation.</exception>
        public AgentRegistration Register(AgentState agentState)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "Register", agentState))
            {
                try
                {
                    // The reception's registration result is converted with ToDataContract into
                    // the AgentRegistration sent back to the agent. The agent passes that
                    // registration to Unregister later.
                    return With<IAgentReception, AgentRegistration>(x => x.Register(agentState).ToDataContract());
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(string.Format(AgentErrorMessage, e.Message));
                    DiagContext.Controller.TraceInformation(string.Format(StackTraceMessage,
                        Environment.NewLine + e.StackTrace));
                    throw;
                }
            }
        }
        /// <summary>
        /// Notifies the controller of current agent state.
        /// </summary>
        /// <param name="agentState">The agent state.</param>
        /// <exception cref="FaultException{AgentIsNotRegisteredFault}">Thrown if calling for unregistered agent.</exception>
        /// <exception cref="SendException">The send operation fails.</exception>
        /// <exception cref="SilverlightFaultException">The queried types and members of the remote objects are not supported.</exception>
        /// <exception cref="ServerTooBusyException">The number of simultaneous requests exceeds the limitation.</exception>
        public void Notify(AgentState agentState)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "Notify", agentState))
            {
                try
                {
                    // The inner try sits inside the lambda so that only
                    // AgentIsNotRegisteredException is translated. Every other exception goes
                    // straight to the outer catch.
                    With<IAgentReception>(x =>
                    {
                        try
                        {
                            x.Notify(agentState);
                        }
                        catch (AgentIsNotRegisteredException)
                        {
                            // The internal exception is replaced with a typed WCF fault so the
                            // remote agent can catch FaultException<AgentIsNotRegisteredFault>.
                            // The outer catch still traces this fault and rethrows it.
                            throw new FaultException<AgentIsNotRegisteredFault>(new AgentIsNotRegisteredFault());
                        }
                    });
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(string.Format(AgentErrorMessage, e.Message));
                    DiagContext.Controller.TraceInformation(string.Format(StackTraceMessage,
                        Environment.NewLine + e.StackTrace));
                    throw;
                }
            }
        }
        /// <summary>
        /// Unregister this agent from controller.
        /// </summary>
        /// <param name="registration">The registration received from Register method.</param>
        /// <param name="agentState">The current agent state.</param>
        /// <exception cref="FaultException{AgentIsNotRegisteredFault}">Thrown if calling for unregistered agent.</exception>
        /// <exception cref="SendException">The send operation fails.</exception>
        /// <exception cref="SilverlightFaultException">The queried types and members of the remote objects are not supported.</exception>
        /// <exception cref="ServerTooBusyException">The number of simultaneous requests exceeds the limitation.</exception>
        public void Unregister(AgentRegistration registration, AgentState agentState)
        {
            // Only the agent state is traced; the registration argument is not.
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "Unregister", agentState))
            {
                try
                {
                    With<IAgentReception>(x =>
                    {
                        try
                        {
                            // The registration received from Register is converted back with
                            // FromDataContract before the reception sees it.
                            x.Unregister(registration.FromDataContract(), agentState);
                        }
                        catch (AgentIsNotRegisteredException)
                        {
                            // This is the same translation as in Notify, so an unknown agent
                            // receives the typed fault here too.
                            throw new FaultException<AgentIsNotRegisteredFault>(new AgentIsNotRegisteredFault());
                        }
                    });
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(string.Format(AgentErrorMessage, e.Message));
                    DiagContext.Controller.TraceInformation(string.Format(StackTraceMessage,
                        Environment.NewLine + e.StackTrace));
                    throw;
                }
            }
        }

        #endregion

        #region Cache Registration

        /// <summary>
        /// Registers the cache.
        /// </summary>
        /// <param name="key">The cache key.</param>
        /// <param name="priority">The cache item priority.</param>
        /// <param name="expiration">The cache expiration.</param>
        /// <param name="cache">The cache data.</param>
        public void RegisterCache(string key, CacheItemPriority priority, Expiration expiration, AgentCache cache)
        {
            // Every argument, including the cache data, is passed to the trace block.
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "RegisterCache", key, priority, expiration, cache))
            {
                try
                {
                    // The expiration and the cache data are converted from their data contracts;
                    // the key and the priority go through as given. Registration goes to
                    // ICacheController, while lookup uses ICacheProvider.
                    With<ICacheController>(x => x.Register(key, priority, expiration.FromDataContract(), cache.FromDataContract()));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(string.Format(CacheErrorMessage, e.Message));
                    DiagContext.Controller.TraceInformation(string.Format(StackTraceMessage,
                        Environment.NewLine + e.StackTrace));
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets the cache.
        /// </summary>
        /// <param name="key">The cache key.</param>
        /// <returns>The cache.</returns>
        public Cache LookupCache(string key)
        {
            // The trace block records this operation under the name "GetCache", which is the name
            // to search for in the trace output.
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "GetCache", key))
            {
                try
                {
                    return With<ICacheProvider, Cache>(x =>
                    {
                        // When nothing is stored under the key, Lookup's null is passed on as null
                        // rather than converted. The trace line then reports "is found: False"; a
                        // hit reports "is found: True".
                        ICache cache = x.Lookup(key);
                        Cache result = cache != null ? cache.ToDataContract() : null;
                        DiagContext.Controller.TraceInformation("Lookup cache key " + key + " is found: " + ((result != null)));
                        return result;
                    });
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(string.Format(CacheErrorMessage, e.Message));
                    DiagContext.Controller.TraceInformation(string.Format(StackTraceMessage,
                        Environment.NewLine + e.StackTrace));
                    throw;
                }
            }
        }

        /// <summary>
        /// Unregisters the cache.
        /// </summary>
        /// <param name="key">The cache key.</param>
        /// <param name="cache">The cache data.</param>
        public void UnregisterCache(string key, AgentCache cache)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "UnregisterCache", key))
            {
                try
                {
                    // The cache data is converted from its data contract, as in RegisterCache, and
                    // the key is passed as given.
                    With<ICacheController>(x => x.Unregister(key, cache.FromDataContract()));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(string.Format(CacheErrorMessage, e.Message));
                    DiagContext.Controller.TraceInformation(string.Format(StackTraceMessage,
                        Environment.NewLine + e.StackTrace));
                    throw;
                }
            }
        }

        #endregion

        #region Configuration Provider

        /// <summary>
        /// Gets configuration section settings.
        /// </summary>
        /// <param name="section">The configuration section.</param>
        /// <returns>Configuration section settings.</returns>
        public IDictionary<string, string> GetConfiguration(ConfigurationSection section)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "GetConfiguration", section))
            {
                try
                {
                    // The section data contract is converted to the internal section type, and the
                    // provider's dictionary is returned as is.
                    return With<IConfiguration, IDictionary<string, string>>(x => x.Get(section.FromDataContract()));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(string.Format(ConfigurationErrorMessage, e.Message));
                    DiagContext.Controller.TraceInformation(string.Format(StackTraceMessage,
                        Environment.NewLine + e.StackTrace));
                    throw;
                }
            }
        }

        /// <summary>
        /// Sets configuration section settings.
        /// </summary>
        /// <param name="section">The configuration section.</param>
        /// <param name="settings">The settings as unordered key-value pairs.</param>
        public void SetConfiguration(ConfigurationSection section, IDictionary<string, string> settings)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "SetConfiguration", section, settings))
            {
                try
                {
                    // The settings dictionary is handed to the configuration service unchanged;
                    // only the section is converted.
                    With<IConfiguration>(x => x.Set(section.FromDataContract(), settings));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(string.Format(ConfigurationErrorMessage, e.Message));
                    DiagContext.Controller.TraceInformation(string.Format(StackTraceMessage,
                        Environment.NewLine + e.StackTrace));
                    throw;
                }
            }
        }

        #endregion

        #region License Manager

        /// <summary>
        /// Gets all license.
        /// </summary>
        /// <returns>The all license informations.</returns>
        public IEnumerable<LicenseInfo> GetLicenses()
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "GetLicenses"))
            {
                try
                {
                    // The license list is returned as the manager produces it.
                    return With<ILicenseManager, IEnumerable<LicenseInfo>>(x => x.GetLicenses());
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(string.Format(LicenseManagerErrorMessage, e.Message));
                    DiagContext.Controller.TraceInformation(string.Format(StackTraceMessage,
                        Environment.NewLine + e.StackTrace));
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets activation code from the serial number.
        /// </summary>
        /// <param name="serialKey">The serial key.</param>
        /// <returns>The activation key.</returns>
        public string GetActivationKey(string serialKey)
        {
            // The literal "<serial key>" is passed in place of the serial key, so the key itself
            // never reaches the trace block.
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "GetActivationKey", "<serial key>"))
            {
                try
                {
                    return With<ILicenseManager, string>(x => x.GetActivationKey(serialKey));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(string.Format(LicenseManagerErrorMessage, e.Message));
                    DiagContext.Controller.TraceInformation(string.Format(StackTraceMessage,
                        Environment.NewLine + e.StackTrace));
                    throw;
                }
            }
        }

        /// <summary>
        /// Activates the serial number and adds licenses to license manager.
        /// </summary>
        /// <param name="serialKey">The serial key.</param>
        /// <param name="activationKey">Activation key that received from GetActivationKey method.</param>
        /// <param name="licenseKey">License Key that received from <see cref="QuaveRen.Server.Licensing"/>.</param>
        public void AddLicense(string serialKey, string activationKey, string licenseKey)
        {
            // Only the placeholder is traced. The activation key and the license key are not
            // passed to the trace block either.
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "AddLicense", "<serial key>"))
            {
                try
                {
                    With<ILicenseManager>(x => x.AddLicense(serialKey, activationKey, licenseKey));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(string.Format(LicenseManagerErrorMessage, e.Message));
                    DiagContext.Controller.TraceInformation(string.Format(StackTraceMessage,
                        Environment.NewLine + e.StackTrace));
                    throw;
                }
            }
        }

        /// <summary>
        /// Removes the license by serial number.
        /// </summary>
        /// <param name="serialKey">The serial key.</param>
        public void RemoveLicense(string serialKey)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "RemoveLicense", "<serial key>"))
            {
                try
                {
                    // As in the other license operations, the serial key is used only for the call
                    // and not for tracing.
                    With<ILicenseManager>(x => x.RemoveLicense(serialKey));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(string.Format(LicenseManagerErrorMessage, e.Message));
                    DiagContext.Controller.TraceInformation(string.Format(StackTraceMessage,
                        Environment.NewLine + e.StackTrace));
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets the subject license status.
        /// </summary>
        /// <param name="subjectId">The subject id.</param>
        /// <returns>The license status.</returns>
        public LicenseStatus GetLicenseStatus(Guid subjectId)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "GetLicenseStatus", subjectId))
            {
                try
                {
                    // The subject id is traced and passed straight to the license manager.
                    return With<ILicenseManager, LicenseStatus>(x => x.GetLicenseStatus(subjectId));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(string.Format(LicenseManagerErrorMessage, e.Message));
                    DiagContext.Controller.TraceInformation(string.Format(StackTraceMessage,
                        Environment.NewLine + e.StackTrace));
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets the license info for subject.
        /// </summary>
        /// <param name="subjectId">The subject id.</param>
        /// <returns>The license info.</returns>
        public LicenseInfo GetLicenseInfo(Guid subjectId)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "GetLicenseInfo", subjectId))
            {
                try
                {
                    return With<ILicenseManager, LicenseInfo>(x => x.GetLicenseInfo(subjectId));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(string.Format(LicenseManagerErrorMessage, e.Message));
                    DiagContext.Controller.TraceInformation(string.Format(StackTraceMessage,
                        Environment.NewLine + e.StackTrace));
                    throw;
                }
            }
        }

        /// <summary>
        /// Activates the license with given subject id.
        /// </summary>
        /// <param name="subjectId">The subject id.</param>
        public void Activate(Guid subjectId)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "Activate", subjectId))
            {
                try
                {
                    // Activation is delegated entirely to the license manager. Its failures are
                    // traced with the license manager message and then rethrown.
                    With<ILicenseManager>(x => x.Activate(subjectId));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(string.Format(LicenseManagerErrorMessage, e.Message));
                    DiagContext.Controller.TraceInformation(string.Format(StackTraceMessage,
                        Environment.NewLine + e.StackTrace));
                    throw;
                }
            }
        }

        /// <summary>
        /// Deactivates the license with given subject id.
        /// </summary>
        /// <param name="subjectId">The subject id.</param>
        public void Deactivate(Guid subjectId)
        {
            using (new MethodTraceBlock(DiagContext.Controller, GetType(), "Deactivate", subjectId))
            {
                try
                {
                    // Deactivation mirrors Activate and uses the same subject id key.
                    With<ILicenseManager>(x => x.Deactivate(subjectId));
                }
                catch (Exception e)
                {
                    DiagContext.Controller.TraceError(string.Format(LicenseManagerErrorMessage, e.Message));
                    DiagContext.Controller.TraceInformation(string.Format(StackTraceMessage,
                        Environment.NewLine + e.StackTrace));
                    throw;
                }
            }
        }
        #endregion

    }
}
