/*
 * Deletes temporary documents whose expiration date has passed. A timer started in the constructor
 * calls Clean with each tick's signal time. Dispose stops the timer and runs one final pass that
 * removes every temporary document. Each pass opens its own local-admin session.
 */
using System;
using System.Linq;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Diagnostics;
using TeslaDb.Common;
using TeslaDb.Linq;

namespace QuaveRen.Server.Storage
{
  /// <summary>
  /// Manages <see cref="TemporaryDocument"/>'s expiration
  /// </summary>
  internal sealed class TemporaryStorageExpirationDaemon : IDisposable
  {
    private readonly IDocumentEngine _store;
    private readonly System.Timers.Timer _timer;

    /// <summary>
    /// Creates daemon instance.
    /// </summary>
    /// <param name="store">Document engine instance.</param>
    /// <param name="interval">Expiration check interval in milliseconds.</param>
    /// <exception cref="ArgumentNullException"></exception>
    public TemporaryStorageExpirationDaemon(IDocumentEngine store, int interval)
    {
      if(store == null)
        throw new ArgumentNullException("store");

      _store = store;
      DiagContext.Storage.TraceVerbose("TemporaryStorageExpirationDaemon was created with interval:{0}.", interval);

      // interval is in milliseconds, and the timer keeps firing until it is closed.
      _timer = new System.Timers.Timer(interval);
      _timer.Elapsed += OnTimeElapsed;
      _timer.Start();
    }
    
    public void Dispose()
    {
      _timer.Close();
      // DateTime.MaxValue makes every temporary document count as expired, so none of them outlive
      // the daemon.
      Clean(DateTime.MaxValue);
      DiagContext.Storage.TraceVerbose("TemporaryStorageExpirationDaemon stopped working.");
    }

    private void OnTimeElapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
      Clean(e.SignalTime);
    }
    
    ///<summary>
    /// Removes all expired documents from store
    ///</summary>
    ///<param name="value">Expiration date</param>
    private void Clean(DateTime value)
    {
      using(new TraceBlock(DiagContext.Storage, string.Format("ExpirationDaemon is triggering at {0:yyyy/MM/dd - HH:mm:ss}.", value), "ExpirationDaemon was executed."))
      {
        try
        {
          using(var session = _store.OpenSession(Users.LocalAdmin))
          {
            // ToArray loads all matching documents before any delete is issued, so the deletes
            // never run while the query is still being enumerated.
            var tempDocs = session.GetCollection<TemporaryDocument>().Find(d => d.ExpirationDate <= value).ToArray();

            foreach(var doc in tempDocs)
              session.Delete<TemporaryDocument>(doc.Id);
          }
        }
        catch(Exception e)
        {
          // Failures are only traced, so an exception does not escape the timer callback or
          // Dispose, and the next tick simply tries again.
          DiagContext.Global.TraceError("ExpirationDaemon error: {0}", e.Message);
          DiagContext.Global.TraceVerbose("at " + e.StackTrace);
        }
      }
    }
  }
}
