/*
 * Lets any object add or remove a remoting lease sponsor. Null objects, objects that are not
 * MarshalByRefObject and objects without a lease are skipped.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Security.Permissions;

namespace QuaveRen.Server.Runner.Executing
{
  internal static class RemotingExtensions
  {
    /// <summary>
    /// The assert lets callers with a restricted grant reach the lease.
    /// </summary>
    [SecurityPermission(SecurityAction.Assert, RemotingConfiguration = true)]
    public static void RegisterSponsor(this object obj, ISponsor sponsor)
    {
      if (obj == null)
      {
        return;
      }
      var mbro = obj as MarshalByRefObject;
      if (mbro != null)
      {
        var lease = (ILease)RemotingServices.GetLifetimeService(mbro);
        if (lease != null)
        {
          try
          {
            lease.Register(sponsor);
          }
          catch (Exception e)
          {
            // Registration errors are printed to the console and swallowed, so a caller such as
            // Fetch still gets its executor.
            Console.WriteLine(e);
          }
        }
      }
    }

    [SecurityPermission(SecurityAction.Assert, RemotingConfiguration = true)]
    public static void UnregisterSponsor(this object obj, ISponsor sponsor)
    {
      if (obj == null)
      {
        return;
      }
      var mbro = obj as MarshalByRefObject;
      if (mbro != null)
      {
        var lease = (ILease)RemotingServices.GetLifetimeService(mbro);
        if (lease != null)
        {
          // Unlike registration, errors from this call are not caught and reach the caller.
          lease.Unregister(sponsor);
        }
      }
    }
  }
}
