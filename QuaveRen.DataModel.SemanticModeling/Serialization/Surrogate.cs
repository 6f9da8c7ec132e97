/*
 * Base for a per-type XML serializer that turns one kind of object into an element and reads it
 * back. Subclasses supply the CLR type they handle, the element name and the XML namespace. The
 * manager given to the constructor is kept and exposed so that callers and subclasses can reach
 * it.
 */
using System;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    public abstract class Surrogate<Type>
    {
        #region fields
        readonly SerializationManager<Type> _serializationManager;
        #endregion

        #region ctor
        protected Surrogate(SerializationManager<Type> serializationManager)
        {
            _serializationManager = serializationManager;
        }

        #endregion

        #region public properties
        public SerializationManager<Type> SerializationManager
        {
            get { return _serializationManager; }
        }
        #endregion

        #region public methods

        public abstract object Read(LancerXmlReader reader);
        public abstract void Write(object obj, LancerXmlWriter writer);
        #endregion

        #region protected methods & properties

        /// <summary>
        /// Type is this class's generic parameter and hides System.Type here, so the CLR type must
        /// be written out in full.
        /// </summary>
        protected internal abstract System.Type ObjectType { get; }
        protected internal abstract string ElementName { get; }
        protected abstract XmlNamespace XmlNamespace { get; }

        #endregion
    }
}
