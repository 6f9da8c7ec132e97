/*
 * Provides shared reading and writing for collections stored as one wrapper element with one child
 * element per item. Subclasses supply only the element name, namespace and object type. Items are
 * read through the surrogate registered under each child's element name, and written through the
 * surrogate for each item's runtime type. The two lookups must lead to matching surrogates for a
 * round trip to work.
 */
using System.Collections;
using System.Collections.Generic;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    /// <summary>
    /// CollectionType is the type parameter of the serialization manager, not the collection's own
    /// type. ItemType is the type each read item is cast to.
    /// </summary>
    public abstract class CollectionSurrogate<CollectionType, ItemType> : Surrogate<CollectionType>
    {
        protected CollectionSurrogate(SerializationManager<CollectionType> serializationManager)
            : base(serializationManager)
        {
        }

        public override object Read(LancerXmlReader reader)
        {
            // Returns null when the wrapper element is not matched here.
            if (reader.ReadStartElement(XmlNamespace, ElementName))
            {
                // Read returns a List of ItemType, not an instance of ObjectType, so callers
                // append the items to their own collection.
                List<ItemType> collection = new List<ItemType>();
                while (reader.MoveToNextDescendant())
                {
                    // A child with no matching surrogate, or one whose result cannot be cast to
                    // ItemType, fails here, because unknown children are not skipped.
                    Surrogate<CollectionType> surrogate = SerializationManager.GetSurrogate(reader.CurrentNodeName);
                    collection.Add((ItemType)surrogate.Read(reader));
                }
                reader.ReadEndElement();
                return collection;
            }
            else
            {
                return null;
            }
        }

        public override void Write(object obj, LancerXmlWriter writer)
        {
            // The enumerator is advanced once before anything is written, so an empty collection
            // produces no wrapper element at all. Reading it back then simply finds no element.
            IEnumerator enumerator = ((IEnumerable)obj).GetEnumerator();
            if (enumerator.MoveNext())
            {
                writer.WriteStartElement(XmlNamespace, ElementName);
                do
                {
                    // Each item gets its own lookup, so a collection may mix item types that have
                    // different surrogates.
                    Surrogate<CollectionType> surrogate = SerializationManager.GetSurrogate(enumerator.Current.GetType());
                    surrogate.Write(enumerator.Current, writer);
                } while (enumerator.MoveNext());
                writer.WriteEndElement();
            }
        }
    }
}
