/*
 * Keeps a WCF ExceptionDetail in serializable form. The constructor writes it as data-contract XML
 * into a MemoryStream, which is serialized with the object, while the live instance is marked
 * NonSerialized. After deserialization, Value finds the cached instance null, reads it back once
 * from the stream and caches it.
 */
namespace QuaveRen.Server.Runner.Remoting
{
    using System;
    using System.IO;
    using System.Runtime.Serialization;
    using System.ServiceModel;

    [Serializable]
    internal class CrossAppDomainExceptionDetail
    {
        #region Static Fields

        private static readonly DataContractSerializer Serializer = new DataContractSerializer(typeof(ExceptionDetail));

        #endregion

        #region Fields

        private readonly MemoryStream _storage;

        [NonSerialized]
        private ExceptionDetail _value;

        #endregion

        #region Constructors and Destructors

        public CrossAppDomainExceptionDetail(ExceptionDetail value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            _value = value;
            _storage = new MemoryStream();
            Serializer.WriteObject(_storage, value);
        }

        #endregion

        #region Public Properties

        public ExceptionDetail Value
        {
            get
            {
                if (_value == null)
                {
                    // Rewinding is required because the stream position may be at the end after
                    // writing, and ReadObject reads from the current position.
                    _storage.Seek(0, SeekOrigin.Begin);
                    _value = (ExceptionDetail)Serializer.ReadObject(_storage);
                }

                return _value;
            }
        }

        #endregion
    }
}
