/*
 * Keeps a model's "Id" property from changing on update, refuses to delete a model still used by a
 * report, and otherwise deletes the drafts that share the model's id. Draft cleanup runs as
 * Users.LocalAdmin after the usage check passes.
 */
using TeslaDb.Common;
using TeslaDb.Documents;
using System.Linq;
using QuaveRen.Server.Errors;
using Newtonsoft.Json.Linq;
using TeslaDb.Linq;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Storage.Resources;

namespace QuaveRen.Server.Storage.Triggers
{
    static class ModelsTriggers
    {
        public static void Use(DocumentEngineTriggers triggers)
        {
            triggers.BeforeUpdate<Model>(e =>
            {
                // Ids are read from the JSON "Id" property and compared as strings, so a change in
                // case counts as a change.
                var oldId = e.Old.Value.Value<string>("Id");
                var newId = e.New.Value.Value<string>("Id");
                if (oldId != newId)
                {
                    throw new ArsException("BadRequest", SR.CannotChangeModelId);
                }
            });

            triggers.BeforeDelete<Model>(e =>
            {
                var modelId = e.Old.Value.Value<string>("Id");
                // The usage check comes before the draft cleanup, so a blocked delete leaves the
                // drafts in place.
                if (ArsDocumentCollections.Reports(e.Session).Find(r => r.ModelId == modelId).Any())
                {
                    throw new ArsException("ModelIsUsed", SR.ModelIsStillUsed);
                }

                using (var localSession = e.Session.Impersonate(Users.LocalAdmin))
                {
                    // Drafts are matched by their own document id being equal to the model's "Id"
                    // value.
                    foreach (var draft in ArsDocumentCollections.ModelDrafts(localSession).Find(d => d.Id == modelId))
                    {
                        localSession.Delete<ModelDraft>(draft.Id);
                    }
                }
            });
        }
    }
}
