/*
 * Parses the string keys that address stored documents into typed key objects. Model, draft and
 * temporary keys share ParseGuidWithQuery, which requires a guid optionally followed by '?' and
 * one more part. Report keys accept an id optionally followed by a numeric version.
 */
using System;
using System.Globalization;
using TeslaDb.Common;

namespace QuaveRen.Server.Storage
{
    public static class KeyFor
    {
        public static ModelKey Model(string key)
        {
            string modelId;
            string version;
            ParseGuidWithQuery(key, out modelId, out version);
            // The version comes from the part after '?'. "guid?3" gives 3, "guid" or "guid?" gives
            // null, and a non-numeric part makes int.Parse throw FormatException.
            int? v = string.IsNullOrEmpty(version) ? default(int?) : int.Parse(version, CultureInfo.InvariantCulture);
            return new ModelKey(modelId, v);
        }

        public static ModelDraftKey ModelDraft(string key)
        {
            string modelId;
            string userName;
            ParseGuidWithQuery(key, out modelId, out userName);
            return new ModelDraftKey(modelId, userName);
        }

        public static TempKey TempDocument(string key)
        {
            string docId;
            string userName;
            ParseGuidWithQuery(key, out docId, out userName);
            return new TempKey(docId, userName);
        }

        public static ReportKey Report(string key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));

            // Any of '.', '/' or '?' separates id and version, so "id/2", "id.2" and "id?2" give
            // the same key, while "id/2/3" has three parts and is rejected.
            string[] keys = key.Split('.', '/', '?');
            if (keys.Length == 1 || keys.Length == 2)
            {
                string id = keys[0];
                int? version = null;

                if (!ObjectId.TryParse(id, out var objectId))
                {
                    throw new FormatException("Identifier should be a id and version separated by '/'.");
                }
                if (keys.Length == 2)
                {
                    int number;
                    if (!int.TryParse(keys[1], out number))
                    {
                        throw new FormatException("Identifier should be a id and version separated by '/'.");
                    }
                    version = number;
                }
                // ObjectId.TryParse serves as the format check, and the key receives the id string
                // as it was given.
                return new ReportKey(id, version);

            }

            throw new FormatException("Identifier should be a id and version separated by '/'.");
        }

        private static void ParseGuidWithQuery(string key, out string docId, out string query)
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentNullException(nameof(key));

            string[] keys = key.Split('?');
            // Split always returns at least one element, so this rejects only keys containing more
            // than one '?'.
            if (keys.Length != 1 && keys.Length != 2) throw new FormatException("Identifier should be a guid and query separated by '?'.");

            try
            {
                // The Guid constructor is used as a format check; its FormatException is rethrown
                // with the key-format message.
                var dummy = new Guid(keys[0]);
            }
            catch (FormatException)
            {
                throw new FormatException("Identifier should be a guid and query separated by '?'.");
            }

            docId = keys[0];
            query = keys.Length > 1 ? keys[1] : null;
        }
    }
}
