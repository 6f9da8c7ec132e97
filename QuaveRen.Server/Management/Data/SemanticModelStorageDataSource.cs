/*
 * Static data access for semantic models and their drafts. Reads open a document session from the
 * service factory, and uploads go through the REST storage client extensions. Load parses a stored
 * model; if the model names an embedded resource, it copies that resource into App_Data as a file
 * named by its MD5 hash and points SQLite data sources at the copy. SaveDraft serializes a model
 * and stores it as a draft, either over the previous draft or for the current user.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Management.Controls.ModelEditorImpl;
using QuaveRen.Server.Security;
using QuaveRen.Server.Storage;
using TeslaDb.Common;
using Attribute = QuaveRen.DataModel.SemanticModeling.Definition.Attribute;

namespace QuaveRen.Server.Management.Data
{
    internal static class SemanticModelStorageDataSource
    {
        /// <summary>
        /// Tries to find the semantic model with the specified identifier.
        /// </summary>
        public static IDocumentEnvelope<Model> Select(string modelId)
        {
            using (var session = ServiceFactory.Get<IDocumentSession>())
                return session.FindModel(modelId);
        }

        /// <summary>
        /// Returns the list of all existing semantic models.
        /// </summary>
        public static IDocumentEnvelope<Model>[] Select()
        {
            // The whole collection is scanned and copied into an array before the session is
            // disposed.
            using (var session = ServiceFactory.Get<IDocumentSession>())
                return session.GetCollection<Model>().Scan().ToArray();
        }

        /// <summary>
        /// Returns a list of all models with the specified name.
        /// </summary>
        public static IDocumentEnvelope<Model>[] SelectByName(string modelName)
        {
            using (var session = ServiceFactory.Get<IDocumentSession>())
                return session.GetModelsByName(modelName);
        }

        /// <summary>
        /// Returns the model draft with the specified identifier and user.
        /// </summary>
        public static IDocumentEnvelope<ModelDraft> SelectDraft(string id, string user)
        {
            using (var session = ServiceFactory.Get<IDocumentSession>())
                return session.FindModelDraft(id, user);
        }

        /// <summary>
        /// Save a new or update an existed semantic model.
        /// </summary>
        public static ValidationResult InsertModel(
            string modelId,
            string name,
            byte[] data,
            string comment,
            OverwriteBehavior overwriteBehavior = OverwriteBehavior.ReplaceExisting)
        {
            // Any failure of the upload becomes a fatal validation result carrying the exception
            // message, instead of propagating.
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

        public static IDocumentEnvelope<Model> InsertDataModel(
            string modelId,
            string name,
            byte[] data,
            string comment,
            OverwriteBehavior overwriteBehavior = OverwriteBehavior.ReplaceExisting)
        {
            // The stream wraps the byte array and is disposed once the upload returns.
            using (var stream = new MemoryStream(data))
                return ServiceFactory.Get<RestStorageClient>().UploadModel(modelId, stream, name, comment, overwriteBehavior);
        }

        /// <summary>
        /// Save a new semantic model.
        /// </summary>
        internal static ValidationResult Insert(byte[] data, string modelId, string name, string comment)
        {
            try
            {
                // Unlike InsertModel, this always uses the default ReplaceExisting behavior.
                ServiceFactory.Get<RestStorageClient>().UploadModel(modelId, new MemoryStream(data), name, comment);
                return ValidationResult.Success;
            }
            catch (Exception e)
            {
                return ValidationResult.FatalError(e.Message);
            }
        }

        /// <summary>
        /// Removes the specified draft.
        /// </summary>
        public static void Delete(IDocumentEnvelope<ModelDraft> draft)
        {
            using (var session = ServiceFactory.Get<IDocumentSession>())
                session.Delete<ModelDraft>(draft.Id);
        }

        public static SemanticModel Load<T>(IDocumentEnvelope<T> doc)
        {
            SemanticModel result;
            // The content is parsed while the session is open, and only the parsed model leaves
            // the block.
            using (var session = ServiceFactory.Get<IDocumentSession>())
            using (var stream = session.GetContent(doc))
            {
                if (stream == null)
                    throw new InvalidOperationException("The semantic model not found in the storage.");

                var semanticModelDefinition = new SemanticModelDefinition();
                semanticModelDefinition.Load(stream);
                result = semanticModelDefinition.Model;
            }

            // Connections are updated after this session is closed, since UpdateConnections opens
            // its own session.
            return UpdateConnections(result);
        }

        public static Stream Download(string modelId)
        {
            // Model keys may include a version; GetContent handles that case.
            using (var session = ServiceFactory.Get<IDocumentSession>())
                return Extensions.GetContent<Model>(session, modelId);
        }

        public static IDocumentEnvelope<ModelDraft> SaveDraft(IDocumentEnvelope<ModelDraft> previousDraft,
            IDocumentEnvelope<Model> modelDocument,
            SemanticModel model)
        {
            byte[] data;
            using (var stream = new MemoryStream())
            {
                var modelDefinition = new SemanticModelDefinition(model);
                modelDefinition.Save(stream);
                data = stream.ToArray();
            }

            var client = ServiceFactory.Get<RestStorageClient>();
            // An existing draft is overwritten under its own model id, user and name.
            if (previousDraft != null)
                return client.SaveModelDraft(previousDraft.Value.Id, previousDraft.Value.User, new MemoryStream(data), previousDraft.Value.Name);

            // A first draft is keyed by the model's id and the current user, and takes its name
            // from the stored model document.
            var currentUser = client.GetCurrentUser().Name;
            return client.SaveModelDraft(model.Id.ToString(), currentUser, new MemoryStream(data), modelDocument.Value.Name);
        }

        public static IDocumentEnvelope<Model> Revert(IDocumentEnvelope<Model> model, int version, string comment, out DeploymentResult result)
        {
            using (var session = ServiceFactory.Get<IDocumentSession>())
            {
                // The requested old revision's value and content become the model's new state,
                // stored through Update with the given comment. Reports are then validated against
                // the model's id, and the latest document is returned.
                var revision = session.Get<Model>(model.Id, version);

                if (revision == null)
                    throw new InvalidOperationException("The model version does not exist.");

                var revisionData = session.GetContent(revision);
                // CopyTo is passed as a method group, so Update receives a callback that copies
                // the old content into its target stream.
                session.GetCollection<Model>().Update(model.Id, revision.Value, revisionData.CopyTo, comment, true);

                result = DeploymentHelper.ValidateReports(model.Value.Id);

                return session.Get<Model>(model.Id);
            }
        }

        private static SemanticModel UpdateConnections(SemanticModel model)
        {
            // A model without an EmbeddedResourceId property is returned unchanged.
            var resourceProperty = model.CustomProperties.Find("EmbeddedResourceId");
            if (resourceProperty == null)
                return model;

            if (resourceProperty.Value == null)
                throw new InvalidOperationException("The model has no a proper resource id.");

            // Since custom property value loaded from XML, we get string but not guid
            var resourceId = Convert.ToString(resourceProperty.Value);

            Stream content;
            using (var session = ServiceFactory.Get<IDocumentSession>())
                content = session.GetContent<Resource>(resourceId);

            if (content == null)
                throw new InvalidOperationException("The resource not found in the storage.");

            // The stream is hashed and then rewound for copying, so a non-seekable stream is
            // buffered into memory first.
            if (!content.CanSeek)
                content = new MemoryStream(content.ToByteArray());

            // Content with hash h is stored as App_Data/h.db, so identical resources share one
            // file.
            var hash = GetMd5Hash(content);
            // Seems SQLite ADO.NET does not support incremental blob read/write operations, so using the file system is preferred.
            var copyPath = Path.Combine(HttpRuntime.AppDomainAppPath, Path.Combine("App_Data", Path.ChangeExtension(hash, "db")));

            // An existing file is kept only if its own MD5 equals the name. A missing or altered
            // file is rewritten.
            var completeRewrite = true;
            if (File.Exists(copyPath))
            {
                using (var stream = File.OpenRead(copyPath))
                    completeRewrite = string.CompareOrdinal(hash, GetMd5Hash(stream)) != 0;
            }

            if (completeRewrite)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(copyPath));
                using (var stream = File.Create(copyPath))
                {
                    // Rewound because hashing may have moved the stream position.
                    content.Seek(0, SeekOrigin.Begin);
                    content.CopyTo(stream);
                }
            }

            // Only data sources whose provider is SQLITE, in any case, are repointed at the local
            // copy, and their connection string is replaced whole.
            foreach (var dataSource in model.DataSourceView.DataSources)
            {
                if (string.Equals(dataSource.Provider, "SQLITE", StringComparison.OrdinalIgnoreCase))
                    dataSource.ConnectionString = string.Format("Provider={0}; Data Source={1};", "SQLITE", copyPath);
            }

            return model;
        }

        private static string GetMd5Hash(Stream data)
        {
            var bytes = HashCalculator.ComputeMD5(data);

            var sBuilder = new System.Text.StringBuilder();
            // Each byte becomes two lowercase hex digits, e.g. 10 becomes "0a", so a 16-byte MD5
            // gives 32 characters.
            for (var i = 0; i < bytes.Length; i++)
            {
                sBuilder.Append(bytes[i].ToString("x2"));
            }

            return sBuilder.ToString();
        }

        /// <summary>
        /// Returns the name unchanged if no model uses it. Otherwise it appends the smallest free
        /// number from 1 up, e.g. with "Sales" and "Sales1" taken it returns "Sales2".
        /// </summary>
        public static string GenerateUniqueModelName(string name)
        {
            var models = Select().ToList();
            if (models.All(model => model.Value.Name != name))
                return name;

            var index = 1;
            var newName = name + index;
            while (models.Any(model => model.Value.Name == newName))
                newName = name + (++index);
            return newName;
        }
    }
}
