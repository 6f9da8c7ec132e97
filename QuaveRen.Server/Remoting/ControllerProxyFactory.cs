/*
 * Builds client implementations of server interfaces that forward each call over WCF to the
 * controller service. Create looks up the requested interface in a fixed table and returns a new
 * proxy, or null when none is registered. Each proxy method opens its own channel through
 * ServiceChannelFactory, converts arguments to data contracts where needed, makes one call and
 * converts the reply back. Calls go either through a using block, which disposes the channel, or
 * through CallThrough, which closes it on success and aborts it on any exception before
 * rethrowing.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Remoting.Extensions;
using QuaveRen.Server.Security;
using ConfigurationSection = QuaveRen.Server.Configuration.ConfigurationSection;

namespace QuaveRen.Server.Remoting
{
public static class ControllerProxyFactory
{
/// <summary>
/// Keys are the interface types that callers pass to Create; each lambda builds a new proxy on
/// every lookup.
/// </summary>
private static readonly Dictionary<Type, Func<object>> Factories = new Dictionary<Type, Func<object>>
{
{ typeof(IAgentStateProvider), () => new AgentStateProviderProxy() },
{ typeof(IConfiguration), () => new ConfigurationProxy() },
{ typeof(ILicenseManager), () => new LicenseManagerProxy() },
{ typeof(IJobQueue), () => new JobQueueProxy() },
{ typeof(IJournal), () => new JournalProxy() },
{ typeof(ISecurityProvider), () => new SecurityProviderProxy() }
};

private class SecurityProviderProxy : ISecurityProvider
{
public string CreateToken( string username, string password, string custom )
{
using ( var channel = CreateClient() )
{
return channel.CreateToken( username, password, custom );
}
}

public bool ValidateToken( string token )
{
using ( var channel = CreateClient() )
{
return channel.ValidateToken( token );
}
}

public void DisposeToken( string token )
{
using ( var channel = CreateClient() )
{
channel.DisposeToken( token );
}
}

public IEnumerable<IRole> FilterRoles( string token, IEnumerable<IRole> roles )
{
using ( var channel = CreateClient() )
{
// Roles are sent in serialized form, and the filtered result is deserialized before the channel is
// disposed.
return channel.FilterRoles( token, roles.SerializeRoles() ).DeserializeRoles();
}
}

public UserDescription GetUserDescription( string token )
{
using ( var channel = CreateClient() )
{
return channel.GetUserDescription( token );
}
}

public UserContext GetUserContext( string token )
{
using ( var channel = CreateClient() )
{
return channel.GetUserContext( token ).Deserialize();
}
}

public UserContext GetAdminContext()
{
using ( var channel = CreateClient() )
{
return channel.GetAdminContext().Deserialize();
}
}

public IEnumerable<string> GetUserContextKeys()
{
using ( var channel = CreateClient() )
{
return channel.GetUserContextKeys();
}
}

public string GetCacheKeySalt( string token )
{
using ( var channel = CreateClient() )
{
return channel.GetCacheKeySalt( token );
}
}
}

private class AgentStateProviderProxy : IAgentStateProvider
{
public IEnumerable<IAgentRegistration> QueryRegistrations()
{
// Only agent states are forwarded; asking this proxy for registrations throws
// NotSupportedException.
throw new NotSupportedException();
}

public IEnumerable<AgentState> QueryStates()
{
return CallThrough( service => service.QueryAgentStates() );
}
}

[Serializable]
private class ConfigurationProxy : IConfiguration
{
public IDictionary<string, string> Get( ConfigurationSection section )
{
using ( var channel = CreateClient() )
{
return channel.GetConfiguration( section.ToDataContract() );
}
}

public void Set( ConfigurationSection section, IDictionary<string, string> settings )
{
using ( var channel = CreateClient() )
{
// Sends a fresh Dictionary copy, so whatever IDictionary implementation the caller supplied is
// transmitted as a plain Dictionary.
channel.SetConfiguration( section.ToDataContract(), new Dictionary<string, string>( settings ) );
}
}
}

private class JobQueueProxy : IJobQueue
{
public Guid Enqueue(IJobEntry entry, out string accessionCode)
{
using ( var client = CreateClient() )
{
// A new Id is generated here, but the Id and accession code handed back come from the handle that
// the service returns.
var handle = client.InsertJournalEntry(new JournalEntry
{
Id = Guid.NewGuid(),
AccessionCode = entry.AccessionCode,
Priority = entry.Priority.ToDataContract(),
MergePolicy = entry.MergePolicy,
ScheduledTime = entry.ScheduledTime,
Job = entry.GetJob().ToDataContract()
});

accessionCode = handle.AccessionCode;
return handle.Id;
}
}

public void Dequeue( Guid id )
{
using ( var client = CreateClient() )
{
// Only the Id is set on the handle, so deletion is keyed by it alone.
client.DeleteJournalEntry( new JournalEntryHandle { Id = id } );
}
}
}

private class LicenseManagerProxy : ILicenseManager
{
public IEnumerable<LicenseInfo> GetLicenses()
{
return CallThrough( channel => channel.GetLicenses() );
}

public string GetActivationKey( string serialKey )
{
return CallThrough( channel => channel.GetActivationKey( serialKey ) );
}

public void AddLicense( string serialKey, string activationKey, string licenseKey )
{
CallThrough( channel => channel.AddLicense( serialKey, activationKey, licenseKey ) );
}

public void RemoveLicense( string serialKey )
{
CallThrough( channel => channel.RemoveLicense( serialKey ) );
}

public LicenseStatus GetLicenseStatus(Guid subjectId)
{
return CallThrough( channel => channel.GetLicenseStatus( subjectId ) );
}

public LicenseInfo GetLicenseInfo(Guid subjectId)
{
return CallThrough( channel => channel.GetLicenseInfo( subjectId ) );
}

public void Activate( Guid subjectId )
{
CallThrough( channel => channel.Activate( subjectId ) );
}

public void Deactivate( Guid subjectId )
{
CallThrough( channel => channel.Deactivate( subjectId ) );
}
}

private class JournalProxy : IJournal
{
public TResult Select<TResult>(IQuery<IJournalEntry, TResult> query)
{
using ( var channel = CreateClient() )
{
var result = channel.SelectJournalEntries(query.ToDataContract());
return result.FromDataContract<TResult>();
}
}
}

public static TService Create<TService>() where TService : class
{
Func<object> factory;
// Each call yields a new proxy instance; an unregistered TService, for example IDisposable, gives
// null rather than an exception.
if ( Factories.TryGetValue( typeof( TService ), out factory ) )
return (TService)factory();

return null;
}

private static IControllerServiceChannel CreateClient()
{
return ServiceChannelFactory<IControllerServiceChannel>.Create();
}

private static void CallThrough(Action<IControllerService> action)
{
IControllerServiceChannel channel = CreateClient();
// Close sits inside the try, so a failure while closing also leads to Abort. Abort tears the
// channel down without the graceful close that a faulted channel cannot perform, and the original
// exception is rethrown unchanged.
try
{
action(channel);
channel.Close();
}
catch (Exception)
{
channel.Abort();
throw;
}
}

private static TResult CallThrough<TResult>(Func<IControllerService, TResult> function)
{
// Same pattern as the void overload; the result is captured before Close and returned only after
// the channel has shut down cleanly.
IControllerServiceChannel channel = CreateClient();
try
{
TResult result = function(channel);
channel.Close();
return result;
}
catch ( Exception )
{
channel.Abort();
throw;
}
}
}
}
