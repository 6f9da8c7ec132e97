/*
 * Exception types for a missing document, refused access, a duplicate document and a concurrent
 * change. Each is serializable and carries a message, and the first two can also keep the document
 * concerned.
 */
using System;

namespace TeslaDb.Common
{
    [Serializable]
    public class DocumentNotFoundException : Exception
    {
        public DocumentNotFoundException(string message) : base(message)
        {
        }

        /// <summary>
        /// Builds the message from both values; for example, ("reports", "7") gives "Document '7'
        /// was not found in collection 'reports'.". The message-only constructor leaves both
        /// properties null.
        /// </summary>
        public DocumentNotFoundException(string collectionName, DocumentId id)
            : base(string.Format("Document '{0}' was not found in collection '{1}'.", id, collectionName))
        {
            CollectionName = collectionName;
            DocumentId = id;
        }

        public string CollectionName { get; }

        public DocumentId DocumentId { get; }
    }

    [Serializable]
    public class AccessDeniedException : Exception
    {
        public AccessDeniedException(string message) : base(message)
        {
        }

        /// <summary>
        /// The message-only constructor leaves DocumentId null.
        /// </summary>
        public AccessDeniedException(DocumentId id)
            : base(string.Format("Access to document '{0}' is denied.", id))
        {
            DocumentId = id;
        }

        /// <summary>The document the access was refused to, if one is known.</summary>
        public DocumentId DocumentId { get; }
    }

    [Serializable]
    public class DuplicateDocumentException : Exception
    {
        public DuplicateDocumentException(string message) : base(message)
        {
        }
    }

    /// <summary>Thrown when the document was changed by another session since this one read it.</summary>
    [Serializable]
    public class ConcurrencyException : Exception
    {
        public ConcurrencyException(string message) : base(message)
        {
        }
    }
}
