/*
 * Uploads model content and per-user model drafts through a RestStorageClient, first looking up an
 * existing document in the client's session.
 */
using QuaveRen.Server.Documents;
using QuaveRen.Server.Storage;

namespace QuaveRen.Server.Management
{
    internal static class RestStorageClientExtensions
    {
        public static TeslaDb.Common.IDocumentEnvelope<Model> UploadModel(this RestStorageClient client, string id, System.IO.Stream data, 
            string name, string comment, OverwriteBehavior overwriteBehavior = OverwriteBehavior.Undefined)
        {
            TeslaDb.Common.IDocumentSession session = client.Session;
            var model = session.FindModel(id);
            // When the model is found, its document id is passed, otherwise DocumentId.Null. Name,
            // comment and overwrite behaviour go in UploadOptions, and overwrite stays Undefined
            // unless the caller gives it.
            return client.Upload<Model>(model != null ? model.Id : TeslaDb.Common.DocumentId.Null, data,
                new UploadOptions
                {
                    Name = name,
                    Comment = comment,
                    OverwriteBehavior = overwriteBehavior
                });
        }

        public static TeslaDb.Common.IDocumentEnvelope<ModelDraft> SaveModelDraft(this RestStorageClient client, string modelId, string userName, System.IO.Stream data, string name)
        {
            TeslaDb.Common.IDocumentSession session = client.Session;
            // A draft is looked up by model id and user name together, and only the name is sent
            // as an option.
            var draft = session.FindModelDraft(modelId, userName);
            return client.Upload<ModelDraft>(draft != null ? draft.Id : TeslaDb.Common.DocumentId.Null, data, new UploadOptions
            {
                Name = name
            });
        }
    }
}
