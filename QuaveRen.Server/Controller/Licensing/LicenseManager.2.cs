/*
 * Manages licenses on the server: it validates serials through an activation system, stores them
 * in a license registry, binds subjects (agents) to a license and answers status queries per
 * subject. Reads go through a snapshot of licenses and subjects. The snapshot is reloaded from the
 * registry when it is missing or older than the expiration, and it is dropped when the registry
 * raises DataChanged or a mutation finishes. Adding or removing a license runs under a lock,
 * writes to the registry, clears the snapshot and then rebinds every known subject by deactivating
 * them all and activating each again.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Controller.Licensing.Activation;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Licensing;

namespace QuaveRen.Server.Controller.Licensing {
  /// <summary>
  /// Performs all operations related to licensing.
  /// </summary>
  internal class LicenseManager : ILicenseManager {
    #region Constants
    private const string DefaultActivationKey = "000000000000000000000000";
    private const string DefaultLicenseKey = "0000000000000000000000000000";
    #endregion

    #region Fields

    private readonly ILicenseRegistry _licenseRegistry;
    /// <summary>
    /// Serializes license additions and removals, activations and deactivations. The status and
    /// listing queries read the snapshot without taking it.
    /// </summary>
    private readonly object _accessLock = new object();
    private readonly IActivationSystem _activationSystem;
    /// <summary>
    /// Maximum age of the snapshot. GetCachedData reloads the snapshot once DateTime.Now minus
    /// _cacheTime reaches this value.
    /// </summary>
    private readonly TimeSpan _cacheExpiration;
    private DateTime _cacheTime;
    /// <summary>
    /// Null means the next read reloads from the registry. It starts null, so the first query
    /// always loads.
    /// </summary>
    private CachedData _cachedData;
    #endregion

    #region Constructors
    /// <summary>
    /// Both dependencies are required. The expiration is taken as given, so a zero or negative span
    /// makes every read reload.
    /// </summary>
    internal LicenseManager( ILicenseRegistry licenseRegistry, IActivationSystem activationSystem, TimeSpan cacheExpiration ) {
      if( licenseRegistry == null ) {
        throw new ArgumentNullException( "licenseRegistry" );
      }
      if( activationSystem == null ) {
        throw new ArgumentNullException( "activationSystem" );
      }

      _licenseRegistry = licenseRegistry;
      _activationSystem = activationSystem;
      _cacheExpiration = cacheExpiration;
      // Any registry change made outside this class also drops the snapshot, so the next read sees
      // fresh data.
      _licenseRegistry.DataChanged += ( sender, args ) => ResetCache();
    }

    internal LicenseManager( ILicenseRegistry licenseRegistry, IActivationSystem activationSystem )
      : this( licenseRegistry, activationSystem, Settings.LicenseCacheExpiration ) {
    }

    internal LicenseManager( IDataSource dataSource, IActivationSystem activationSystem, TimeSpan cacheExpiration )
      : this( new DataSourceLicenseRegistry( dataSource ), activationSystem, cacheExpiration ) {
    }

    internal LicenseManager( IDataSource dataSource, IActivationSystem activationSystem )
      : this( dataSource, activationSystem, Settings.LicenseCacheExpiration ) {
    }
    #endregion

    #region ILicenseManager
    /// <summary>
    /// Creates activation key for the specified license serial.
    /// </summary>
    /// <param name="serialKey">License serial.</param>
    /// <returns>Activation key.</returns>
    public string GetActivationKey( string serialKey ) {
      // An unreadable serial surfaces as a LicensingException. This method does not take the lock
      // or touch the registry.
      var pkCode = ExtractPackageCode( serialKey );
      string result;
      _activationSystem.CreateActivationKey( pkCode, out result );
      return result;
    }

    /// <summary>
    /// Adds the specified license to the licensing server.
    /// </summary>
    /// <param name="serialKey">License serial.</param>
    /// <param name="activationKey">Activation key.</param>
    /// <param name="licenseKey">License key.</param>
    /// <exception cref="LicensingException">Thrown when adding license failed.</exception>
    public void AddLicense( string serialKey, string activationKey, string licenseKey ) {
      if( string.IsNullOrEmpty( serialKey ) ) {
        throw new ArgumentNullException( "serialKey" );
      }
      lock( _accessLock ) {
        {
          // The package code decides which replacement rule applies below. A serial the activation
          // system cannot parse fails here, before anything else is checked.
          var pkCode = ExtractPackageCode( serialKey );
          var licenses = GetLicensesData().ToList();
          // A serial that is already stored is rejected before it is validated.
          if( licenses.Any( lic => lic.SerialKey == serialKey ) ) {
            throw new LicensingException( string.Format( Resources.SR.LicenseManager_LicenseIsAlreadyAdded, serialKey ) )
              .AddLocalizedMessage( "LicenseManager_LicenseIsAlreadyAdded", serialKey );
          }
          var validationResult = _activationSystem.CheckLicense( pkCode, serialKey, activationKey, licenseKey );
          if( !validationResult.IsValid ) {
            throw new LicensingException( Resources.SR.LicenseManager_InvalidOrExpiredLicense )
              .AddLocalizedMessage( "LicenseManager_InvalidOrExpiredLicense" );
          }
          LicenseData licenseToReplace = null;
          switch( pkCode ) {
          case PackageCode.Trial: {
            // The snapshot is sorted Full, then Additional, then Trial, so the first non-addon
            // entry is the strongest main license present.
            var existingLicense = licenses.FirstOrDefault( data => !data.IsAddonLicense );
            if( existingLicense != null ) {
              if( existingLicense.Package == PackageCode.Trial ) {
                // A new trial may replace an existing trial only if it has at least as many days
                // left. For example, with an existing trial at 10 days, a new trial with 5 days
                // throws, while one with 14 days replaces it.
                if( validationResult.DaysLeft < existingLicense.DaysLeft ) {
                  throw new LicensingException( string.Format( Resources.SR.LicenseManager_CannotAddTrialLicense,
                                                               existingLicense.SerialKey ) )
                    .AddLocalizedMessage( "LicenseManager_CannotAddTrialLicense", existingLicense.SerialKey );
                }
                licenseToReplace = existingLicense;
              } else {
                throw new LicensingException( string.Format( Resources.SR.LicenseManager_CannotAddLicense, existingLicense.SerialKey ) )
                  .AddLocalizedMessage( "LicenseManager_CannotAddLicense", existingLicense.SerialKey );
              }
            }
            break;
          }
          // A full license may replace a trial main license, or be added when no main license
          // exists. It is refused if a non-trial main license is already present.
          case PackageCode.Full: {
            var existingLicense = licenses.FirstOrDefault( data => !data.IsAddonLicense );
            if( existingLicense != null ) {
              if( existingLicense.Package != PackageCode.Trial ) {
                throw new LicensingException( string.Format( Resources.SR.LicenseManager_CannotAddLicense, existingLicense.SerialKey ) )
                  .AddLocalizedMessage( "LicenseManager_CannotAddLicense", existingLicense.SerialKey );
              }
              licenseToReplace = existingLicense;
            }
            break;
          }
          // An add-on needs a non-trial main license, and it is refused if any license with the
          // Additional package is already stored.
          case PackageCode.Additional: {
            var existingMainLicense = licenses.FirstOrDefault( data => !data.IsAddonLicense );
            if( existingMainLicense == null ) {
              throw new LicensingException( Resources.SR.LicenseManager_CannotAddAddonLicenseNoCoreOne )
                .AddLocalizedMessage( "LicenseManager_CannotAddAddonLicenseNoCoreOne" );
            }
            if( existingMainLicense.Package == PackageCode.Trial ) {
              throw new LicensingException( Resources.SR.LicenseManager_CannotAddAddonLicenseTrialExists )
                .AddLocalizedMessage( "LicenseManager_CannotAddAddonLicenseTrialExists" );
            }
            var existingLicense = licenses.FirstOrDefault( l => l.Package == pkCode );
            if( existingLicense != null ) {
              throw new LicensingException( string.Format( Resources.SR.LicenseManager_CannotAddLicense, existingLicense.SerialKey ) )
                .AddLocalizedMessage( "LicenseManager_CannotAddLicense", existingLicense.SerialKey );
            }
            break;
          }
          default:
            // This branch is reached for any package code other than Trial, Full or Additional.
            throw new ArgumentOutOfRangeException();
          }
          if( licenseToReplace != null ) {
            // The replaced license is removed before the new one is added, so at most one main
            // license remains afterwards.
            _licenseRegistry.RemoveLicense( licenseToReplace.SerialKey, true );
          }
          // A null activation key or license key is stored as the class's default constant.
          _licenseRegistry.AddLicense( new License {
            ProductKey = serialKey,
            ActivationNumber = activationKey ?? DefaultActivationKey,
            LicenseKey = licenseKey ?? DefaultLicenseKey
          } );
          // The snapshot is cleared first, so Reactivate reads the registry as it is after the
          // add.
          ResetCache();
          Reactivate();
        }
      }
    }

    /// <summary>
    /// Removes license from the licensing server.
    /// </summary>
    /// <param name="serialKey">License serial.</param>
    /// <exception cref="LicensingException">Thrown when removing license failed.</exception>
    public void RemoveLicense( string serialKey ) {
      if( string.IsNullOrEmpty( serialKey ) ) {
        throw new ArgumentNullException( "serialKey" );
      }
      lock( _accessLock ) {
        // Fails when the serial is not in the snapshot, before anything is removed.
        if( !GetLicensesData().Any( lic => lic.SerialKey == serialKey ) ) {
          throw new LicensingException( string.Format( Resources.SR.LicenseManager_UnableToFindLicense, serialKey ) )
            .AddLocalizedMessage( "LicenseManager_UnableToFindLicense", serialKey );
        }
        // Every add-on license is removed along with the requested serial, whatever kind of
        // license that serial is. Add-ons cannot outlive the main license they depend on.
        var addonLicensesToRemove = GetLicensesData().Where( l => l.IsAddonLicense ).Select( l => l.SerialKey );
        _licenseRegistry.RemoveLicenses( addonLicensesToRemove );
        _licenseRegistry.RemoveLicense( serialKey, true );
        // The snapshot is cleared before rebinding, so subjects are activated against the
        // remaining licenses.
        ResetCache();
        Reactivate();
      }
    }

    /// <summary>
    /// Activates licensing server subject (agent).
    /// </summary>
    /// <param name="subjectId">Subject ID.</param>
    public void Activate( Guid subjectId ) {
      lock( _accessLock ) {
        var licenses = GetLicensesData();
        // Binds the subject to the first non-addon license in the sorted snapshot. A Full license
        // is preferred over a Trial, and a higher DaysLeft is preferred within a package.
        var license = licenses.FirstOrDefault(l => !l.IsAddonLicense);
        if( license == null ) {
          DiagContext.Controller.TraceWarning( "No available license for agent '{0}'", subjectId );
          // With no main license, the subject's registration is left as it is.
          return;
        }
        UpdateActivation( subjectId, license.SerialKey );
        ResetCache();
      }
    }

    /// <summary>
    /// Deactivates licensing server subject (agent).
    /// </summary>
    /// <param name="subjectId">Subject ID.</param>
    public void Deactivate( Guid subjectId ) {
      lock( _accessLock ) {
        try {
          // Passing null clears the subject's binding.
          _licenseRegistry.UpdateSubjectRegistration( subjectId, null );
        } catch( Exception e ) {
          // The failure is logged and not rethrown, so Reactivate goes on with the remaining
          // subjects.
          DiagContext.Controller.TraceError( "Failed to deactivate subject {0}. Details:\\n{1}", subjectId, e );
        }
        ResetCache();
      }
    }

    public LicenseStatus GetLicenseStatus( Guid subjectId ) {
      var data = GetLicenseData( subjectId );
      // A subject with no resolvable license is reported as LimitReached.
      return data != null ? data.Status : LicenseStatus.LimitReached;
    }

    public LicenseInfo GetLicenseInfo( Guid subjectId ) {
      var data = GetLicenseData( subjectId );
      return data != null ? data.ToLicenseInfo() : null;
    }

    public IEnumerable<LicenseInfo> GetLicenses() {
      return GetLicensesData().Select( data => data.ToLicenseInfo() );
    }
    #endregion

    #region Helper Methods
    private Guid[] GetSubjectIds() {
      CachedData data = GetCachedData();
      return data.SubjectIds;
    }

    private IEnumerable<Subject> GetSubjects() {
      CachedData data = GetCachedData();
      return data.Subjects;
    }

    /// <summary>
    /// Returns an empty set on any error, so a failed registry read ends with a null license rather
    /// than an exception.
    /// </summary>
    private IEnumerable<Subject> GetSubjectsSafe() {
      try {
        return GetSubjects();
      } catch( Exception e ) {
        DiagContext.Controller.TraceError( "Failed to obtain license subjects ({0})", e.Message );
        return new Subject[0];
      }
    }

    private void UpdateActivation( Guid subjectId, string serialKey ) {
      _licenseRegistry.UpdateSubjectRegistration( subjectId, serialKey );
    }

    private LicenseData GetLicenseData( Guid subjectId ) {
      List<LicenseData> licenses = GetLicensesDataSafe().ToList();
      if( subjectId == SubjectFactory.GetControllerId() ) {
        // The controller takes the first main license, which is Full before Trial.
        return licenses.Where( lic => !lic.IsAddonLicense ).FirstOrDefault();
      }
      // The designer addon gets the Additional license only when the controller's status is Activated.
      // Otherwise it takes the controller's own license data, which may be null.
      if( subjectId == SubjectFactory.GetDesignerAddonId() ) {
        var controllerLicenseData = GetLicenseData( SubjectFactory.GetControllerId() );
        // NOTE: Designer addon should be available:
        //    - when controller has AT LEAST trial license
        //    - when addon license exists ONLY
        if( controllerLicenseData != null && controllerLicenseData.Status == LicenseStatus.Activated ) {
          return licenses.Where( lic => lic.IsAddonLicense && lic.Package == PackageCode.Additional ).FirstOrDefault();
        }
        return controllerLicenseData;
      }
      // NOTE: only licenses bound to active agents (subjects) are returned!
      //    Actual for core license only! Addon licenses are used for other components.
      LicenseStatus controllerLicenseStatus = GetLicenseStatus( SubjectFactory.GetControllerId() );
      var hasControllerLicense = controllerLicenseStatus == LicenseStatus.Activated ||
                                 controllerLicenseStatus == LicenseStatus.Trial;

      // A regular agent gets a license only when it has a subject record whose serial matches a
      // cached license and the controller holds an Activated or Trial status. Otherwise the
      // result is null.
      var subjects = GetSubjectsSafe().ToList();
      // Joins this subject's records with every cached license and keeps the first license whose
      // serial matches the subject's bound serial.
      var query = from subject in subjects.Where( sl => sl.SubjectId == subjectId )
                  from license in licenses
                  select new {
                    sl = subject,
                    lic = license
                  } into c
                  where hasControllerLicense && c.lic.SerialKey == c.sl.SerialKey
                  select c.lic;

      return query.FirstOrDefault();
    }

    private IEnumerable<LicenseData> GetLicensesData() {
      return GetCachedData().Licenses;
    }

    private CachedData GetCachedData() {
      // The snapshot is reused only when it exists and is younger than the expiration. Otherwise
      // licenses and subjects are reloaded together.
      if( _cachedData != null && ( DateTime.Now - _cacheTime ) < _cacheExpiration ) {
        return _cachedData;
      }
      var licenses = _licenseRegistry.GetLicenseData( _activationSystem );

      // NOTE: Filter and reorder
      // Sorting rules are:
      //    1. Sort by lic.DaysLeft. Greater value from front.
      //    2. Sort by lic.Package. Full first, then addon, then trial.
      licenses = licenses
        .Where( lic => lic.Package != PackageCode.NotDefined ) // Filter not defined packages
        .OrderByDescending( lic => lic.DaysLeft )
        .OrderBy( lic => PackageOrder( lic.Package ) ) // Apply package order
        .ToArray();

      var subjects = _licenseRegistry.GetSubjects();
      var subjectIds = subjects.Select( subject => subject.SubjectId ).ToArray();

      _cachedData = new CachedData( licenses, subjects, subjectIds );
      _cacheTime = DateTime.Now;

      return _cachedData;
    }

    /// <summary>
    /// Gives the package ranking used when sorting the snapshot. Any value other than the three
    /// packages listed throws.
    /// </summary>
    private static int PackageOrder( PackageCode package ) {
      switch( package ) {
      case PackageCode.Full:
        return 0;
      case PackageCode.Additional:
        return 1;
      case PackageCode.Trial:
        return 2;
      default:
        throw new ArgumentOutOfRangeException( "package" );
      }
    }
    private IEnumerable<LicenseData> GetLicensesDataSafe() {
      try {
        return GetLicensesData();
      } catch( Exception e ) {
        DiagContext.Controller.TraceError( "Failed to obtain licenses ({0})", e.Message );
        return new LicenseData[0];
      }
    }

    /// <summary>
    /// Any exception from the activation system is replaced by an invalid-product-key
    /// LicensingException, and the original exception is not kept.
    /// </summary>
    private PackageCode ExtractPackageCode( string serialKey ) {
      try {
        return _activationSystem.ExtractPackageCode( serialKey );
      } catch( Exception ) {
        throw new LicensingException( Resources.SR.LicenseManager_InvalidProductKey )
          .AddLocalizedMessage( "LicenseManager_InvalidProductKey" );
      }
    }

    /// <summary>
    /// Called while the caller already holds _accessLock. Deactivate and Activate re-enter the lock
    /// on the same thread, and each of them clears the snapshot, so every activation reloads from
    /// the registry.
    /// </summary>
    private void Reactivate() {
      try {
        // The subject IDs are captured once, so every subject known before rebinding is processed
        // in both passes.
        var subjectIds = GetSubjectIds();
        foreach( var subjectId in subjectIds ) {
          Deactivate( subjectId );
        }
        foreach( var subjectId in subjectIds ) {
          Activate( subjectId );
        }
      } catch( Exception e ) {
        // A failure during rebinding is logged, so the add or remove that triggered it still
        // completes.
        DiagContext.Controller.TraceError( "Unable to reactivate agents ({0})", e.Message );
      }
    }

    private void ResetCache() {
      _cachedData = null;
    }

    #endregion

    #region Nested Types
    /// <summary>
    /// An immutable snapshot of one registry load. SubjectIds is precomputed from Subjects for
    /// Reactivate.
    /// </summary>
    private sealed class CachedData {
      public readonly LicenseData[] Licenses;
      public readonly Subject[] Subjects;
      public readonly Guid[] SubjectIds;

      public CachedData( LicenseData[] licences, Subject[] subjects, Guid[] subjectIds ) {
        Licenses = licences;
        Subjects = subjects;
        SubjectIds = subjectIds;
      }
    }
    #endregion
  }
}
