/*
 * Wraps a stored distribution record so a policy can edit it in place, replace it with another
 * IDistribution, or drop it, and Save turns that choice into an update, insert or removal. In
 * storage mode the methods are deserialized from the record's bytes and edited locally. In
 * replaced mode every read and write goes to the assigned value. When there is neither, Value is
 * null and writes are ignored.
 */
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Serialization;
using Schedule = QuaveRen.Server.Controller.Data.Schedule;

namespace QuaveRen.Server.Controller.Scheduling
{
    internal class Distribution : IDistribution
    {
        /// <summary>
        /// Record loaded with the policy. It is null when the policy had no distribution, and Save
        /// fills it when a replacement is first inserted.
        /// </summary>
        private Data.Distribution _storage;
        private IDistribution _value;
        private bool _useStorage;
        private DistributionMethod[] _methods;

        #region Constructor

        public Distribution(Data.Distribution storage)
        {
            _storage = storage;
            UseStorage = _storage != null;
        }

        #endregion

        #region Public Members

        /// <summary>
        /// Setting this, even to null, detaches the stored record. A null value makes the getter
        /// return null, and the next Save deletes the record.
        /// </summary>
        public IDistribution Value
        {
            get
            {
                if (_value != null)
                    return _value;

                return UseStorage ? this : null;
            }
            set
            {
                UseStorage = false;
                _value = value;
            }
        }

        #endregion

        #region Private Members

        private bool UseStorage
        {
            get
            {
                return _useStorage;
            }
            set
            {
                _useStorage = value;
                // Storage mode and an assigned value never hold together, because the Value setter
                // turns storage off before it assigns. That also clears _methods.
                _methods = _useStorage ? Deserialize(_storage.Methods) : null;
            }
        }

        #endregion

        #region IDistribution implementation

        public DistributionMethod[] Methods
        {
            get
            {
                return _value != null ? _value.Methods : _methods;
            }
            // With neither an assigned value nor storage, the new methods are dropped.
            set
            {
                if (_value != null)
                {
                    _value.Methods = value;
                }
                else if (UseStorage)
                {
                    _methods = value;
                }
            }
        }

        #endregion

        #region Public

        public void Save(ScheduleDataContext dc, Data.Policy policy)
        {
            // remove garbage
            if (_storage != null)
            {
                var trackedStorage = dc.Distributions.Find(_storage.Id);
                // A record that is no longer in the database is left alone, and the policy's link
                // is not changed.
                if (trackedStorage == null)
                    return;

                if (UseStorage)
                {
                    _storage.Methods = Serialize(_methods);
                    dc.ApplyDistributionChanges(_storage);
                    policy.Distribution = trackedStorage;
                    return;
                }

                if (_value != null)
                {
                    CopyValue();
                    dc.ApplyDistributionChanges(_storage);
                    policy.Distribution = trackedStorage;
                    return;
                }

                policy.Distribution = null;
                dc.Distributions.Remove(trackedStorage);
                return;
            }

            if (_value != null)
            {
                _storage = new Data.Distribution();
                CopyValue();
                dc.Distributions.Add(_storage);
                policy.Distribution = _storage;
            }

        }

        #endregion

        #region Private

        private void CopyValue()
        {
            _storage.Methods = Serialize(_value.Methods);
        }


        private static DistributionMethod[] Deserialize(byte[] methods)
        {
            if (methods == null)
                return null;

            var distributionMethod = DistributionMethodSerializer.Deserialize(methods);
            return new[] { distributionMethod };
        }

        /// <summary>
        /// Only the first method survives a round trip. Saving three methods stores methods[0], and
        /// Deserialize later returns a one-element array.
        /// </summary>
        private static byte[] Serialize(DistributionMethod[] methods)
        {
            // RS server uses only one distribution method for policy
            return methods == null || methods.Length == 0 ? null : DistributionMethodSerializer.Serialize(methods[0]);
        }

        #endregion
    }
}
