/*
 * Carries a WCF ExceptionDetail across app domains. It keeps the detail as data-contract XML in a
 * memory stream, while the live object is excluded from serialization and rebuilt on first read.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace QuaveRen.Server.Runner.Remoting
{
    [Serializable]
    internal class CrossAppDomainExceptionDetail
    {
        private static readonly DataContractSerializer Serializer = new DataContractSerializer(typeof(ExceptionDetail));

        private readonly MemoryStream _storage;

        [NonSerialized]
        private ExceptionDetail _value;

        public CrossAppDomainExceptionDetail(ExceptionDetail value)
        {
            if (value == null)
            {
                // ReSharper disable once NotResolvedInText
                throw new System.ArgumentNullException("value");
            }

            _value = value;
            _storage = new MemoryStream();
            Serializer.WriteObject(_storage, value);
        }

        public ExceptionDetail Value
        {
            get
            {
                // After a crossing, _value is null, so the stream is rewound and deserialized
                // once, and the result is cached.
                if (_value == null)
                {
                    _storage.Seek(0, SeekOrigin.Begin);
                    _value = (ExceptionDetail)Serializer.ReadObject(_storage);
                }

                return _value;
            }
        }
    }
}
