/*
 * Wraps document storage access for semantic models and per-user model drafts: listing, lookup,
 * upload, draft saving, reverting to an older version and deletion. Each call opens its own
 * short-lived IDocumentSession or takes the RestStorageClient from ServiceFactory. Load
 * deserializes stored content through SemanticModelDefinition and then passes the model to
 * UpdateConnections. That method copies the model's embedded resource into App_Data under an
 * MD5-derived file name and points SQLITE data sources at that file. The Extensions class adds
 * upload and draft helpers that pass an existing document's id when one is found, otherwise
 * DocumentId.Null, plus a GetContent overload that resolves model keys carrying an optional
 * version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.ObjectModel;
using QuaveRen.Server.Security;
using QuaveRen.Server.Storage;
using QuaveRen.Server.ObjectModel.Server;
using TeslaDb.Common;
using DataSource = QuaveRen.DataModel.SemanticModeling.Definition.DataSource;

namespace QuaveRen.Server.Management.Data
{
    using QuaveRen.DataModel.RelationalProvider;
    using QuaveRen.Server.Management.Controls.ModelEditorImpl;

    internal static class SemanticModelStorageDataSource
    {
        /// <summary>
        /// Looks up one model through FindModel in a session that is disposed before the envelope
        /// is returned.
        /// </summary>
        public static IDocumentEnvelope<Model> Select(string modelId)
        {
            using (var session = ServiceFactory.Get<IDocumentSession>())
            {
                var model = session.FindModel(modelId);

                return model;
            }
        }

        /// <summary>
        /// ToArray runs the scan while the session is still open, so enumeration does not happen
        /// after disposal.
        /// </summary>
        public static IDocumentEnvelope<Model>[] Select()
        {
            using (var session = ServiceFactory.Get<IDocumentSession>())
            {
                return session
                    .GetCollection<Model>()
                    .Scan()
                    .ToArray();
            }
        }

        public static IDocumentEnvelope<Model>[] SelectByName(string modelName)
        {
            using (var session = ServiceFactory.Get<IDocumentSession>())
            {
                var models = session.GetModelsByName(modelName);

                return models;
            }
        }

        public static IDocumentEnvelope<ModelDraft> SelectDraft(string id, string user)
        {
            using (var session = ServiceFactory.Get<IDocumentSession>())
            {
                var draft = session.FindModelDraft(id, user);

                return draft;
            }
        }

        /// <summary>
        /// Turns any exception from InsertDataModel into a FatalError result carrying its message;
        /// on success the created envelope is discarded and Success returned.
        /// </summary>
        public static ValidationResult InsertModel(string modelId, string name, byte[] data, string comment, OverwriteBehavior overwriteBehavior = OverwriteBehavior.None)
        {
            try
            {
                InsertDataModel(modelId, name, data, comment, overwriteBehavior);
            }
            catch (Exception e)
            {
                return ValidationResult.FatalError(e.Message);
            }

            return ValidationResult.Success;
        }

        /// <summary>
        /// The byte array is wrapped in a MemoryStream that stays open only for the duration of the
        /// upload.
        /// </summary>
        public static IDocumentEnvelope<Model> InsertDataModel(string modelId, string name, byte[] data, string comment, OverwriteBehavior overwriteBehavior = OverwriteBehavior.None)
        {
            using (var stream = new MemoryStream(data))
            {
                var client = ServiceFactory.Get<RestStorageClient>();
                var doc = client.UploadModel(modelId, stream, name, comment, overwriteBehavior);

                return doc;
            }
        }

        /// <summary>
        /// Same outcome as InsertModel but with the default overwrite behavior and the data passed
        /// first.
        /// </summary>
        internal static ValidationResult Insert(byte[] data, string modelId, string name, string comment)
        {
            try
            {
                var client = ServiceFactory.Get<RestStorageClient>();
                client.UploadModel(modelId, new MemoryStream(data), name, comment);

                return ValidationResult.Success;
            }
            catch (Exception e)
            {
                return ValidationResult.FatalError(e.Message);
            }
        }

        /// <summary>
        /// Deletes by the envelope's id, so draft must not be null.
        /// </summary>
        public static void Delete(IDocumentEnvelope<ModelDraft> draft)
        {
            using (var session = ServiceFactory.Get<IDocumentSession>())
            {
                session.Delete<ModelDraft>(draft.Id);
            }
        }

        /// <summary>
        /// Works for any document type whose content is a serialized semantic model; a null content
        /// stream throws instead of yielding an empty model. UpdateConnections runs after both
        /// usings close, since it opens its own session.
        /// </summary>
        public static SemanticModel Load<T>(IDocumentEnvelope<T> doc)
        {
            SemanticModel model;
            using (var session = ServiceFactory.Get<IDocumentSession>())
            {
                using (var stream = session.GetContent(doc))
                {
                    if (stream == null)
                    {
                        throw new InvalidOperationException("The semantic model not found in the storage.");
                    }
                    var smDef = new SemanticModelDefinition();
                    smDef.Load(stream);

                    model = smDef.Model;
                }
            }

            var updModel = UpdateConnections(model);
            return updModel;
        }

        public static Stream Download(string modelId)
        {
            using (var session = ServiceFactory.Get<IDocumentSession>())
            {
                var data = session.GetContent<Model>(modelId);

                return data;
            }
        }

        /// <summary>
        /// The model is serialized to bytes first so a fresh MemoryStream can be handed to
        /// whichever branch runs.
        /// </summary>
        public static IDocumentEnvelope<ModelDraft> SaveDraft(IDocumentEnvelope<ModelDraft> previousDraft, IDocumentEnvelope<Model> modelDocument, SemanticModel model)
        {
            byte[] data;
            using (var stream = new MemoryStream())
            {
                var smDef = new SemanticModelDefinition(model);
                smDef.Save(stream);
                data = stream.ToArray();
            }

            var client = ServiceFactory.Get<RestStorageClient>();

            // With a previous draft its id, user and name are reused; otherwise the draft is keyed
            // by the model id and the current user and named after modelDocument, which must then
            // be non-null.
            return previousDraft != null
                ? client.SaveModelDraft(previousDraft.Value.Id, previousDraft.Value.User, new MemoryStream(data), previousDraft.Value.Name)
                : client.SaveModelDraft(model.Id.ToString(), client.GetCurrentUser().Name, new MemoryStream(data), modelDocument.Value.Name);
        }

        /// <summary>
        /// Copies the content of the requested older version into the current model document with
        /// the given comment, validates reports against the model, and returns the document re-read
        /// after the update.
        /// </summary>
        public static IDocumentEnvelope<Model> Revert(IDocumentEnvelope<Model> model, int version, string comment, out DeploymentResult result)
        {
            IDocumentEnvelope<Model> newModel;
            using (var session = ServiceFactory.Get<IDocumentSession>())
            {
                var revision = session.Get<Model>(model.Id, version);
                // A missing version throws before anything is written, leaving result unassigned.
                if (revision == null)
                {
                    throw new InvalidOperationException("The model version does not exist.");
                }
                var revisionData = session.GetContent(revision);

                session.GetCollection<Model>().Update(model.Id, revision.Value, stream => revisionData.CopyTo(stream), comment, true);

                result = DeploymentHelper.ValidateReports(model.Value.Id);

                newModel = session.Get<Model>(model.Id);
            }
            return newModel;
        }

        /// <summary>
        /// The connection string contains reference to the SQLite file, which is a model's resource.
        /// At the time that resource is unknown. It's loaded right before model transfering to Designer
        /// into App_Data folder. This is a temporary solution.
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        private static SemanticModel UpdateConnections(SemanticModel model)
        {
            // A model without this property is returned unchanged; a present property with a null
            // value is treated as an error.
            var resId = model.CustomProperties.Find("EmbeddedResourceId");

            if (resId == null)
            {
                return model;
            }
            if (resId.Value == null)
            {
                throw new InvalidOperationException("The model has no a proper resource id.");
            }

            var strId = Convert.ToString(resId.Value);

            Stream data;
            using (var session = ServiceFactory.Get<IDocumentSession>())
            {
                data = session.GetContent<Resource>(strId);
            }
            if (data == null)
            {
                throw new InvalidOperationException("The resource not found in the storage.");
            }
            // A non-seekable stream is buffered into memory because it is read once for hashing
            // and again for copying.
            if (data.CanSeek == false)
            {
                data = new MemoryStream(data.ToByteArray());
            }

            var md5 = GetMd5Hash(data);

            // The file name is the content hash, e.g. App_Data followed by 32 hex digits and a .db
            // extension, so identical resources share one file.
            var dbpath = Path.Combine(System.Web.HttpRuntime.AppDomainAppPath, Path.Combine("App_Data", Path.ChangeExtension(md5, "db")));
            // dbExists stays true, meaning the file is written, unless an existing file's hash
            // matches the resource hash.
            var dbExists = true;
            if (File.Exists(dbpath))
            {
                using (var file = File.OpenRead(dbpath))
                {
                    // True when the hashes differ, so a stale or altered file is overwritten; a
                    // matching file is reused without copying.
                    dbExists = String.CompareOrdinal(md5, GetMd5Hash(file)) != 0;
                }
            }
            if (dbExists)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dbpath));
                // File.Create truncates an existing file before the resource is copied in.
                using (var file = File.Create(dbpath))
                {
                    data.Seek(0, SeekOrigin.Begin); // Calculate md5 has moved position

                    data.CopyTo(file);
                }
            }

            // Only data sources whose provider is SQLITE, compared case-insensitively, get the
            // connection string rewritten; the others keep theirs.
            foreach (var dataSource in model.DataSourceView.DataSources)
            {
                if (String.Equals(dataSource.Provider, "SQLITE", StringComparison.OrdinalIgnoreCase) == false)
                {
                    continue;
                }

                dataSource.ConnectionString = $"Provider={"SQLITE"}; Data Source={dbpath};";
            }

            return model;
        }


        /// <summary>
        /// Formats the hash bytes as lowercase hex with two characters per byte, so a 16-byte MD5
        /// gives 32 characters.
        /// </summary>
        private static String GetMd5Hash(Stream data)
        {
            var hash = HashCalculator.ComputeMD5(data);

            var sBuilder = new System.Text.StringBuilder();

            for (var i = 0; i < hash.Length; i++)
            {
                sBuilder.Append(hash[i].ToString("x2"));
            }

            return sBuilder.ToString();
        }

        /// <summary>
        /// Appends the smallest counter from 1 up that no stored model uses; with Sales and Sales1
        /// taken, Sales becomes Sales2. The string comparison is case-sensitive.
        /// </summary>
        public static string GenerateUniqueModelName(string name)
        {
            var modelDocs = Select().ToList();
            if (modelDocs.All(model => model.Value.Name != name))
            {
                return name;
            }

            var suffix = 1;
            var newName = name + suffix;

            while (modelDocs.Any(model => model.Value.Name == newName))
            {
                // Pre-increment makes the second attempt use suffix 2, after the initial suffix 1.
                newName = name + ++suffix;
            }
            return newName;
        }
    }

    static class Extensions
    {
        /// <summary>
        /// Looks up an existing model by id in the client's session and uploads against its
        /// document id, or DocumentId.Null when none exists.
        /// </summary>
        public static IDocumentEnvelope<Model> UploadModel(this RestStorageClient client, string id, Stream data, string name, string comment, OverwriteBehavior overwriteBehavior = OverwriteBehavior.None)
        {
            var session = client.Session;
            var oldModel = session.FindModel(id);

            return client.Upload<Model>(
                oldModel != null ? oldModel.Id : DocumentId.Null,
                data,
                new UploadOptions
                {
                    Name = name,
                    Comment = comment,
                    OverwriteBehavior = overwriteBehavior
                });
        }

        /// <summary>
        /// Drafts are found by model id and user name together, so each user has a separate draft
        /// slot per model; only Name is set in the upload options.
        /// </summary>
        public static IDocumentEnvelope<ModelDraft> SaveModelDraft(this RestStorageClient client, string modelId, string userName, Stream data, string name)
        {
            var session = client.Session;
            var oldDraft = session.FindModelDraft(modelId, userName);

            return client.Upload<ModelDraft>(
                oldDraft != null ? oldDraft.Id : DocumentId.Null,
                data,
                new UploadOptions
                {
                    Name = name
                });
        }

        /// <summary>
        /// For Model the key is parsed by KeyFor.Model into an id and an optional version. A
        /// missing base model throws DocumentNotFoundException before any version is fetched.
        /// </summary>
        public static Stream GetContent<T>(this IDocumentSession session, string key)
            where T : Document
        {
            if (typeof(T) == typeof(Model))
            {
                var modelKey = KeyFor.Model(key);

                var doc = session.FindModel(modelKey.Id);
                if (doc == null)
                {
                    throw new DocumentNotFoundException(Conventions.GetCollectionName<Model>(), (DocumentId)modelKey.Id);
                }
                // With a version the content of that specific revision is returned; otherwise the
                // content of the document found by FindModel is returned.
                if (modelKey.Version != null)
                {
                    doc = session.Get<Model>((DocumentId)modelKey.Id, modelKey.Version);

                    return session.GetContent(doc);
                }
                return session.GetContent(doc);
            }

            // Any other document type uses the key directly as its DocumentId with no existence
            // check here.
            return session.GetContent(session.Get<T>((DocumentId)key));
        }
    }
}
