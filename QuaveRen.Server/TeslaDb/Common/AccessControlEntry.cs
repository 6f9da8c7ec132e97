/*
 * Reads access control entries from JSON, folds entries into one per role, and rewrites a
 * document's list through a session. FromJson matches property names without case. Merge groups
 * entries by role without case and ORs their operations. Unshare reads the list of T's collection,
 * drops the Everyone entries and writes the rest back with ReplaceAcl.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TeslaDb.Common
{
    /// <summary>One line of a document's access control list: a role and what it may do.</summary>
    public class AccessControlEntry
    {
        public AccessControlEntry()
        {
        }

        public AccessControlEntry(string role, Operations operations)
        {
            Role = role;
            Operations = operations;
        }

        public string Role { get; set; }

        public Operations Operations { get; set; }

        /// <summary>Reads {Role, Operations}; property names match without case, Operations may be a number or flag names.</summary>
        public static AccessControlEntry FromJson(JToken json)
        {
            if (json == null) throw new ArgumentNullException(nameof(json));
            // A token that is not a JSON object, such as an array, fails this cast with
            // InvalidCastException.
            var obj = (JObject)json;
            var role = obj.GetValue("Role", StringComparison.OrdinalIgnoreCase);
            var ops = obj.GetValue("Operations", StringComparison.OrdinalIgnoreCase);
            // A missing Operations, or one that is neither integer nor string (null, a float),
            // leaves None.
            Operations operations = Operations.None;
            // As a string, Enum.Parse ignores case and takes comma-separated names: "read, write"
            // gives 3; an unknown name throws ArgumentException.
            if (ops != null && ops.Type == JTokenType.Integer)
                operations = (Operations)ops.Value<int>();
            else if (ops != null && ops.Type == JTokenType.String)
                operations = (Operations)Enum.Parse(typeof(Operations), ops.Value<string>(), true);
            // A missing Role gives a null Role, which Merge drops.
            return new AccessControlEntry(role?.Value<string>(), operations);
        }

        /// <summary>One entry per role (roles match without case), holding the union of its operations.</summary>
        public static IEnumerable<AccessControlEntry> Merge(IEnumerable<AccessControlEntry> entries)
        {
            // Example: ("Editors", Read) and ("editors", Write) become one "Editors" entry with
            // Read|Write = 3; the first entry's spelling is kept.
            return entries
                .Where(e => e != null && e.Role != null)
                .GroupBy(e => e.Role, StringComparer.OrdinalIgnoreCase)
                .Select(g => new AccessControlEntry(g.First().Role, g.Aggregate(Operations.None, (acc, e) => acc | e.Operations)));
        }
    }

    public static class AclHelpers
    {
        public static IEnumerable<AccessControlEntry> RetrieveAcl(IDocumentSession session, string collectionName, DocumentId id)
            => session.RetrieveAcl(collectionName, id);

        public static void ReplaceAcl(IDocumentSession session, string collectionName, DocumentId id, IEnumerable<AccessControlEntry> acl)
            => session.ReplaceAcl(collectionName, id, acl);

        /// <summary>Withdraws the Everyone role from the document's list.</summary>
        public static void Unshare<T>(IDocumentSession session, DocumentId id)
        {
            // The collection comes from T's name, so Report gives "reports".
            var collectionName = Conventions.GetCollectionName<T>();
            var acl = session.RetrieveAcl(collectionName, id)
                .Where(e => !string.Equals(e.Role, Common.Role.EveryoneRole, StringComparison.OrdinalIgnoreCase)).ToArray();
            session.ReplaceAcl(collectionName, id, acl);
        }
    }
}
