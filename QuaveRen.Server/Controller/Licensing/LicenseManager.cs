/*
 * Keeps the installed licenses and decides which license each subject resolves to: the controller,
 * the Designer add-on or an agent. Licenses and subjects are read from an ILicenseRegistry into
 * one cached snapshot, sorted so the preferred license comes first. The snapshot is dropped on any
 * registry change, after every mutation here, or once the expiration elapses. AddLicense and
 * RemoveLicense apply the package rules under _accessLock, write to the registry and then call
 * Reactivate, which clears every subject's registration before assigning the best core license
 * again. Status queries go through GetLicenseData, where agent and add-on results depend on the
 * controller's own license.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Controller.Licensing.Activation;
using QuaveRen.Server.Controller.Resources;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Licensing;

namespace QuaveRen.Server.Controller.Licensing
{
    internal class LicenseManager : ILicenseManager
    {
        /// <summary>
        /// Serializes the read-check-write sequences in AddLicense, RemoveLicense, Activate and
        /// Deactivate. The lock is re-entered when Reactivate calls Activate and Deactivate, which
        /// a Monitor lock allows.
        /// </summary>
        private readonly object _accessLock = new object();
        private const string DefaultActivationKey = "000000000000000000000000";
        private const string DefaultLicenseKey = "0000000000000000000000000000";
        private readonly ILicenseRegistry _licenseRegistry;
        private readonly IActivationSystem _activationSystem;
        private readonly TimeSpan _cacheExpiration;
        /// <summary>
        /// Marks when _cachedData was built. It is compared against _cacheExpiration in
        /// GetCachedData.
        /// </summary>
        private DateTime _cacheTime;
        private CachedData _cachedData;

        internal LicenseManager(ILicenseRegistry licenseRegistry, IActivationSystem activationSystem, TimeSpan cacheExpiration)
        {
            if (licenseRegistry == null)
                throw new ArgumentNullException("licenseRegistry");
            if (activationSystem == null)
                throw new ArgumentNullException("activationSystem");
            _licenseRegistry = licenseRegistry;
            _activationSystem = activationSystem;
            _cacheExpiration = cacheExpiration;
            // Registry changes made outside this class drop the snapshot at once, instead of
            // waiting for the expiration.
            _licenseRegistry.DataChanged += (sender, args) => ResetCache();
        }

        /// <summary>
        /// Inside this class the name Settings resolves to the nested Settings class, so the
        /// controller-wide settings class is named in full.
        /// </summary>
        internal LicenseManager(ILicenseRegistry licenseRegistry, IActivationSystem activationSystem) : this(licenseRegistry, activationSystem, QuaveRen.Server.Controller.Settings.LicenseCacheExpiration)
        {
        }

        /// <summary>
        /// A raw data source is wrapped in a DataSourceLicenseRegistry, and both IDataSource
        /// overloads end in the registry constructor.
        /// </summary>
        internal LicenseManager(IDataSource dataSource, IActivationSystem activationSystem, TimeSpan cacheExpiration)
              : this(new DataSourceLicenseRegistry(dataSource), activationSystem, cacheExpiration)
        {
        }

        internal LicenseManager(IDataSource dataSource, IActivationSystem activationSystem)
            : this(dataSource, activationSystem, QuaveRen.Server.Controller.Settings.LicenseCacheExpiration)
        {
        }

        public string GetActivationKey(string serialKey)
        {
            try
            {
                // The serial key is only validated. The activation key comes from
                // CreateActivationKey without it, and activation errors reach callers as
                // LicensingException.
                _activationSystem.ValidateSerialKey(serialKey);
                return _activationSystem.CreateActivationKey();
            }
            catch (ActivationException ex)
            {
                throw new LicensingException(ex.Message);
            }
        }

        public void AddLicense(string serialKey, string activationKey, string licenseKey)
        {
            if (string.IsNullOrEmpty(serialKey))
                throw new ArgumentNullException("serialKey");

            lock (_accessLock)
            {
                // The snapshot is copied to a list once, so every rule below checks the same set
                // of licenses.
                var licenses = GetLicensesData().ToList();
                if (licenses.Any(lic => lic.SerialKey == serialKey))
                    throw new LicensingException(string.Format(SR.LicenseManager_LicenseIsAlreadyAdded, serialKey));
                var licenseInfo = LicenseData.GetFor(_activationSystem, serialKey, activationKey, licenseKey);
                // The new license is checked against the activation system before any rule. An
                // Invalid or Expired license is refused outright.
                if (licenseInfo.Status == LicenseStatus.Invalid || licenseInfo.Status == LicenseStatus.Expired)
                    throw new LicensingException(SR.LicenseManager_InvalidOrExpiredLicense);
                LicenseData licenceToDelete = null;
                switch (licenseInfo.Package)
                {
                    case PackageCode.Core:
                        {
                            // Because the snapshot is sorted Pro, Designer, Core, Undefined, this
                            // finds an installed Pro before any Core. A Pro blocks the new Core
                            // license.
                            var sameCorePackage = licenses.FirstOrDefault(data => !data.IsAddonLicense && data.Package != PackageCode.Undefined);
                            if (sameCorePackage != null)
                            {
                                if (sameCorePackage.Package == PackageCode.Core)
                                {
                                    // A Core license replaces the installed Core only when it has
                                    // at least as many days left. For example, 10 days against an
                                    // installed 30 is refused, while 30 against 30 replaces it.
                                    if (licenseInfo.DaysLeft < sameCorePackage.DaysLeft)
                                        throw new LicensingException(string.Format(SR.LicenseManager_CannotAddTrialLicense, sameCorePackage.SerialKey));
                                    licenceToDelete = sameCorePackage;
                                }
                                else throw new LicensingException(string.Format(SR.LicenseManager_CannotAddLicense, sameCorePackage.SerialKey));
                            }
                        }
                        break;
                    case PackageCode.Pro:
                        {
                            var sameCorePackage = licenses.FirstOrDefault(data => !data.IsAddonLicense && data.Package != PackageCode.Undefined);
                            if (sameCorePackage != null)
                            {
                                // A Pro license replaces an installed Core license, while an
                                // installed Pro license blocks it.
                                if (sameCorePackage.Package == PackageCode.Core)
                                    licenceToDelete = sameCorePackage;
                                else throw new LicensingException(string.Format(SR.LicenseManager_CannotAddLicense, sameCorePackage.SerialKey));
                            }
                        }
                        break;
                    case PackageCode.Designer:
                        {
                            // The add-on needs the top core license to be a Pro. No core license,
                            // an Undefined one or a Core one each refuse the add-on, and only one
                            // Designer license may be installed.
                            var coreLicense = licenses.FirstOrDefault(data => !data.IsAddonLicense);
                            if (coreLicense == null || coreLicense.Package == PackageCode.Undefined)
                                throw new LicensingException(SR.LicenseManager_CannotAddAddonLicenseNoCoreOne);
                            if (coreLicense.Package == PackageCode.Core)
                                throw new LicensingException(SR.LicenseManager_CannotAddAddonLicenseTrialExists);
                            var sameAddonLicense = licenses.FirstOrDefault(l => l.Package == licenseInfo.Package);
                            if (sameAddonLicense != null)
                                throw new LicensingException(string.Format(SR.LicenseManager_CannotAddLicense, sameAddonLicense.SerialKey));
                        }
                        break;
                    default:
                        throw new ActivationException("Invalid package code");
                }
                // The replaced license is removed before the new one is added, so the registry
                // never holds two core licenses at once from this path.
                if (licenceToDelete != null)
                    _licenseRegistry.RemoveLicense(licenceToDelete.SerialKey, true);
                _licenseRegistry.AddLicense(new License {
                    ProductKey = serialKey,
                    ActivationNumber = activationKey ?? DefaultActivationKey,
                    LicenseKey = licenseKey ?? DefaultLicenseKey
                });
                // The cache is dropped before Reactivate, so reactivation reads the registry with
                // the new license in it.
                ResetCache();
                Reactivate();
            }
        }

        public void RemoveLicense(string serialKey)
        {
            if (string.IsNullOrEmpty(serialKey)) 
                throw new ArgumentNullException("serialKey");

            lock (_accessLock)
            {
                if (!GetLicensesData().Any(lic => lic.SerialKey == serialKey))
                    throw new LicensingException(string.Format(SR.LicenseManager_UnableToFindLicense, serialKey));
                // Every add-on license is removed together with the named license, whichever
                // license that is.
                var licensesToDelete = GetLicensesData().Where(l => l.IsAddonLicense).Select(l => l.SerialKey);
                _licenseRegistry.RemoveLicenses(licensesToDelete);
                _licenseRegistry.RemoveLicense(serialKey, true);
                ResetCache();
                Reactivate();
            }
        }

        public void Activate(Guid subjectId)
        {
            lock (_accessLock)
            {
                // The first non-add-on in sorted order is the preferred core license, e.g. a Pro
                // ahead of a Core, and the Core with the most days left among Core licenses.
                var license = GetLicensesData().FirstOrDefault(l => !l.IsAddonLicense);
                if (license == null)
                {
                    DiagContext.Controller.TraceWarning("No available license for agent " + subjectId.ToString());
                    return;
                }
                UpdateActivation(subjectId, license.SerialKey);
                ResetCache();
            }
        }

        public void Deactivate(Guid subjectId)
        {
            lock (_accessLock)
            {
                try
                {
                    // A null serial key clears the subject's registration. A failure is only
                    // logged, so Reactivate can go on with the other subjects.
                    _licenseRegistry.UpdateSubjectRegistration(subjectId, null);
                }
                catch (Exception ex)
                {
                    DiagContext.Controller.TraceError(string.Format("Failed to deactivate subject {0}. Details:\n{1}", subjectId.ToString(), ex.StackTrace));
                }
                ResetCache();
            }
        }

        public LicenseStatus GetLicenseStatus(Guid subjectId)
        {
            var licenseData = GetLicenseData(subjectId);
            // A missing license or one with package Undefined always reports Invalid, whatever its
            // stored status.
            return licenseData != null && licenseData.Package != PackageCode.Undefined
                    ? licenseData.Status
                    : LicenseStatus.Invalid;
        }

        public LicenseInfo GetLicenseInfo(Guid subjectId)
        {
            var licenseData = GetLicenseData(subjectId);
            return licenseData != null ? licenseData.ToLicenseInfo() : null;
        }

        public IEnumerable<LicenseInfo> GetLicenses() => GetLicensesData().Select(data => data.ToLicenseInfo());

        private Guid[] GetSubjectIds() => GetCachedData().SubjectIds;

        private IEnumerable<Subject> GetSubjects() => GetCachedData().Subjects;

        /// <summary>
        /// A failed subject read gives an empty list, so agent lookups resolve to no license
        /// instead of throwing.
        /// </summary>
        private IEnumerable<Subject> GetSubjectsSafe()
        {
            try
            {
                return GetSubjects();
            }
            catch(Exception x)
            {
                DiagContext.Controller.TraceError("Failed to obtain license subjects: " + x.Message);
                return new Subject[0];
            }
        }

        private void UpdateActivation(Guid subjectId, string serialKey) => _licenseRegistry.UpdateSubjectRegistration(subjectId, serialKey);

        /// <summary>
        /// The controller gets the top core license. The Designer add-on gets the Designer license
        /// only while the controller license is Activated with a defined package; otherwise it gets
        /// the controller's own result, which may be null, Trial or Expired. Any other subject gets
        /// the license whose serial key matches its registration.
        /// </summary>
        private LicenseData GetLicenseData(Guid subjectId)
        {
            var licenses = GetLicensesDataSafe();
            IEnumerable<LicenseData> foundLicenses;
            if (subjectId == SubjectFactory.GetControllerId())
                foundLicenses = licenses.Where(lic => !lic.IsAddonLicense);
            else if (subjectId == SubjectFactory.GetDesignerAddonId())
            {
                // This recursive call takes the controller branch, which never recurses again.
                var controllerLicenseData = GetLicenseData(SubjectFactory.GetControllerId());
                if (controllerLicenseData != null && controllerLicenseData.Status == LicenseStatus.Activated && controllerLicenseData.Package != PackageCode.Undefined)
                    foundLicenses = licenses.Where(lic => lic.IsAddonLicense && lic.Package == PackageCode.Designer);
                else return controllerLicenseData;
            }
            else
            {
                var controllerLicenseStatus = GetLicenseStatus(SubjectFactory.GetControllerId());
                // An agent keeps its registered license only while the controller has an Activated,
                // Trial or Expired license. With an Invalid controller license, every agent
                // resolves to null.
                bool hasControllerLicense = controllerLicenseStatus == LicenseStatus.Activated || controllerLicenseStatus == LicenseStatus.Trial || controllerLicenseStatus == LicenseStatus.Expired;
                foundLicenses = (from sl in GetSubjectsSafe() where sl.SubjectId == subjectId from lic in licenses  select new{sl, lic}).
                              Where(c=>hasControllerLicense && c.lic.SerialKey == c.sl.SerialKey).Select(c=>c.lic);
            }
            return foundLicenses.FirstOrDefault();
        }

        private IEnumerable<LicenseData> GetLicensesData()
        {
            return GetCachedData().Licenses;
        }

        private CachedData GetCachedData()
        {
            // A snapshot younger than _cacheExpiration is reused. Otherwise licenses and subjects
            // are read again and stored together.
            if (_cachedData != null && DateTime.Now - _cacheTime < _cacheExpiration) return _cachedData;
            var licences = _licenseRegistry.GetLicenseData(_activationSystem);
            // OrderBy is a stable sort, so licenses end up grouped by PackageOrder and, within a
            // package, keep the most-days-first order. For example, Core 30, Pro 10 and Core 90
            // become Pro 10, Core 90, Core 30.
            licences = licences.OrderByDescending(lic => lic.DaysLeft).OrderBy(lic => PackageOrder(lic.Package)).ToArray();
            var subjects = _licenseRegistry.GetSubjects();
            var subjectIds = subjects.Select(subject => subject.SubjectId).ToArray();
            _cachedData = new CachedData(licences, subjects, subjectIds);
            _cacheTime = DateTime.Now;
            return _cachedData;
        }

        /// <summary>
        /// A lower number sorts earlier. A package code outside these four throws, which makes
        /// building the snapshot fail.
        /// </summary>
        private static int PackageOrder(PackageCode package)
        {
            switch (package)
            {
                case PackageCode.Pro: return 0;
                case PackageCode.Designer: return 1;
                case PackageCode.Core: return 2;
                case PackageCode.Undefined: return 3;
                default:throw new ArgumentOutOfRangeException("package");
            }
        }

        /// <summary>
        /// Same fallback as GetSubjectsSafe: a failed read is logged and gives an empty array, so
        /// GetLicenseData finds nothing.
        /// </summary>
        private IEnumerable<LicenseData> GetLicensesDataSafe()
        {
            try
            {
                return GetLicensesData();
            }
            catch(Exception x)
            {
                DiagContext.Controller.TraceError("Failed to obtain licenses: " + x.Message);
                return new LicenseData[0];
            }
        }

        /// <summary>
        /// The subject ids are taken once, before any Deactivate, and the same list is activated in
        /// the second pass. Any exception is logged and swallowed, so the caller's license change
        /// stays in place.
        /// </summary>
        private void Reactivate()
        {
            try
            {
                var ids = GetSubjectIds();
                //First deactivate all agents to clear occupied license packages
                foreach (var id in ids) Deactivate(id);
                //Then activate agents
                foreach (var id in ids) Activate(id);
            }
            catch(Exception x)
            {
                DiagContext.Controller.TraceError("Unable to reactivate agents: " + x.Message);
            }
        }

        /// <summary>
        /// The next GetCachedData call rebuilds the snapshot from the registry.
        /// </summary>
        private void ResetCache() => _cachedData = null;

        /// <summary>
        /// Holds licenses, subjects and subject ids read at the same moment, so lookups never mix
        /// data from two reads.
        /// </summary>
        private sealed class CachedData
        {
            public readonly LicenseData[] Licenses;
            public readonly Subject[] Subjects;
            public readonly Guid[] SubjectIds;

            public CachedData(LicenseData[] licences, Subject[] subjects, Guid[] subjectIds)
            {
                Licenses = licences;
                Subjects = subjects;
                SubjectIds = subjectIds;
            }
        }

        public static class Settings
        {
            private const string SettingKey = "ControllerService.LicenseManager.VerboseOutput";

            /// <summary>
            /// True only when the app setting exists and parses as true. A missing or unparsable
            /// value gives false, and the setting is read on every access.
            /// </summary>
            public static bool VerboseOutput => (ConfigurationManager.AppSettings[SettingKey] is string s && bool.TryParse(s, out var b)) && b;
        }
    }
}
