/*
 * Executor that builds a semantic model from a relational data source, uploads it to storage and
 * records an audit entry. ExecuteImpl runs these steps in that order and returns a URI result
 * carrying the model Id, which comes from the generated model itself and so is known before the
 * upload. Generation reads the schema for the requested units and lets ManyToManyTableFinder
 * collapse link tables.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.OracleClient;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Permissions;
using QuaveRen.DataModel.RelationalProvider;
using QuaveRen.DataModel.RelationalProvider.Data;
using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Storage;
using TeslaDb.Common;   
using Attribute = QuaveRen.DataModel.SemanticModeling.Definition.Attribute;
using Unit = QuaveRen.Server.Journal.Unit;

namespace QuaveRen.Server.Runner.Executing.SemanticModeling
{
    internal class ModelGenerator : GenericExecutor<GenerateModelTask>
    {
        #region Properties

        /// <summary>
        /// Gets or sets the REST client.
        /// </summary>
        public IRestStorageClient RestClient { get; set; }

        #endregion

        #region Constants

        private const string DataSourceName = "DataSource";

        #endregion

        protected override ExecutorResult ExecuteImpl()
        {
            var task = Task;
            var modelDefinition = Generate(task.Provider, task.ConnectionString, task.CommandTimeout, task.Units,
                task.FindRelations);
            var modelId = Save(modelDefinition, task.Name, task.Author, task.Comment);
            Audit(task, modelId);
            return UriResult(modelId);
        }

        /// <summary>
        /// These Assert attributes stop permission stack walks at this method for configuration,
        /// file, SQL, unmanaged code, socket, DNS, Oracle and environment demands made while the
        /// schema is read and the model is built.
        /// </summary>
        [ConfigurationPermission(SecurityAction.Assert, Unrestricted = true)]
        [FileIOPermission(SecurityAction.Assert, Unrestricted = true)]
        [SqlClientPermission(SecurityAction.Assert, Unrestricted = true)]
        [SecurityPermission(SecurityAction.Assert, UnmanagedCode = true)]
        [SocketPermission(SecurityAction.Assert, Unrestricted = true)]
        [DnsPermission(SecurityAction.Assert, Unrestricted = true)]
        [OraclePermission(SecurityAction.Assert, Unrestricted = true)]
        [EnvironmentPermission(SecurityAction.Assert, Unrestricted = true)]
        private static SemanticModelDefinition Generate(string provider, string connectionString,
            int? commandTimeout,
            IEnumerable<Unit> units,
            bool findRelations)
        {
            // The data source view is generated with update enabled, relations loaded only when
            // FindRelations is set, and restricted to the task's unit names.
            var semanticModel = SemanticModelManager.Generate(
                DataSourceViewManager.GenerateDataSourceView(new RelationalDataSource(DataSourceName, provider, connectionString), 
                    commandTimeout, update: true, loadRelations: findRelations, unitNames: units.Select(x => x.Name).ToArray()),
                y => y.Add(new ManyToManyTableFinder()));
            // The timeout is stored on the model as a CommandTimeout custom property only when one
            // was given, reusing an existing property of that name.
            if (commandTimeout.HasValue)
            {
                var customProperty = semanticModel.CustomProperties.Find("CommandTimeout");
                if (customProperty == null)
                {
                    customProperty = new CustomProperty("CommandTimeout");
                    semanticModel.CustomProperties.Add(customProperty);
                }
                customProperty.Value = commandTimeout;
            }
            return new SemanticModelDefinition(semanticModel);
        }

        private string Save(SemanticModelDefinition modelDefinition, string name, string author, string comment)
        {
            using (var buffer = new MemoryStream())
            {
                modelDefinition.Save(buffer);
                // Rewinds after saving so the upload reads the serialized model from its start.
                buffer.Seek(0, SeekOrigin.Begin);

                var modelId = modelDefinition.Model.Id.ToString();

                // An assigned RestClient takes precedence; otherwise a client is created from the
                // executor's AuthToken.
                var storageClient = this.RestClient ?? Storage.CreateRestClient(this.AuthToken);
                string description = string.Format(Resources.SR.CreatedBy, author);
                // Uploaded as a new document with validation skipped and a description built from
                // the SR.CreatedBy format and the author.
                storageClient.Upload<Model>(DocumentId.Null, buffer, 
                    new UploadOptions { Name = name, Comment = comment, SkipValidation = true, Description = description });
                return modelId;
            }
        }

        private void Audit(GenerateModelTask task, string modelId)
        {
            var auditService = Site.Get<IAuditingService>();
            // The record is keyed by the work definition's AccessionCode and logs a resource
            // creation of the model, always at version 1.
            var auditRecord = new AuditRecord
            {
                Id = this.WorkDefinition.AccessionCode,
                OperationContext = new UserOperationContext
                {
                    ActionType = AuditActionType.ResourceCreation,
                    ResourceInfo = new ModelResourceInfo
                    {
                        ResourceName = task.Name,
                        ResourceId = modelId,
                        ModelVersion = "1"
                    }
                }
            };
            auditService.Log(auditRecord);
        }
    }
}
