using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;

using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;
using QuaveRen.DataModel.SemanticModeling.Extensibility;
using QuaveRen.DataModel.SemanticModeling.Serialization;

namespace QuaveRen.DataModel.SemanticModeling
{
    /// <summary>
    /// Represents a semantic model definition and its serialization logic.
    /// </summary>
    public sealed class SemanticModelDefinition
    {
        #region Fields
        /// <summary>
        /// Reference to a semantic model.
        /// </summary>
        private SemanticModel _model;

        /// <summary>
        /// Reference to the data source view provider.
        /// </summary>
        private IDataSourceViewProvider _dataSourceViewProvider;

        /// <summary>
        /// Reference ot the serialization manager.
        /// </summary>
        private readonly SemanticModelSerializationManager _manager;

        /// <summary>
        /// Specifies whether the model is read-only
        /// </summary>
        private readonly bool _isReadOnlyModel;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="SemanticModelDefinition"/> class.
        /// </summary>
        public SemanticModelDefinition()
        {
            // The handlers are attached before any Load call from the other constructors, because
            // reading raises the resolve events.
            _manager = new SemanticModelSerializationManager();
            _manager.DataSourceViewReaderResolve += OnDataSourceViewReaderResolve;
            _manager.DataSourceViewWriterResolve += OnDataSourceViewWriterResolve;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="SemanticModelDefinition"/> class.
        /// </summary>
        public SemanticModelDefinition(bool isreadonly)
            : this()
        {
            // This only stores the flag; it reaches a model on the next Load.
            _isReadOnlyModel = isreadonly;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SemanticModelDefinition"/> class.
        /// </summary>
        public SemanticModelDefinition(SemanticModel model)
            : this()
        {
            if (model == null)
            {
                throw new ArgumentNullException("model");
            }

            _model = model;
            // The read-only flag set here is always false, because this constructor chains only to
            // the parameterless one.
            _model.IsReadOnly = _isReadOnlyModel;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SemanticModelDefinition"/> class.
        /// </summary>
        /// <param name="file">Reference to the file to read the definition from.</param>
        public SemanticModelDefinition(FileInfo file)
            : this()
        {
            this.Load(file);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SemanticModelDefinition"/> class.
        /// </summary>
        /// <param name="source">Stream to read the definition from.</param>
        public SemanticModelDefinition(Stream source)
            : this()
        {
            this.Load(source);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SemanticModelDefinition"/> class.
        /// </summary>
        /// <param name="source">Stream to read the definition from.</param>
        public SemanticModelDefinition(Stream source, bool isReadOnly)
            : this(isReadOnly)
        {
            this.Load(source);
        }

        #endregion

        public SemanticModel Model
        {
            get
            {
                return _model;
            }

        }

        public IDataSourceViewProvider DataSourceViewProvider
        {
            get
            {
                return _dataSourceViewProvider;
            }
        }
        #region Load methods
        /// <summary>
        /// Load definition from the file.
        /// </summary>
        /// <param name="file">Reference to the file to read the definition from.</param>
        public void Load(FileInfo file)
        {
            this.Load(file, (LancerXmlReaderSettings)null);
        }

        /// <summary>
        /// Load definition from the file.
        /// </summary>
        /// <param name="file">Reference to the file to read the definition from.</param>
        /// <param name="settings">Settings of a semantic model reader.</param>
        public void Load(FileInfo file, LancerXmlReaderSettings settings)
        {
            if (file == null)
            {
                throw new ArgumentNullException("file");
            }

            using (FileStream input = file.OpenRead())
            {
                this.Load(input, settings);
            }
        }

        /// <summary>
        /// Load definition form the stream.
        /// </summary>
        /// <param name="source">Stream to read the definition from.</param>
        public void Load(Stream source)
        {
            this.Load(source, (LancerXmlReaderSettings)null);
        }

        /// <summary>
        /// Load definition form the stream.
        /// </summary>
        /// <param name="source">Stream to read the definition from.</param>
        /// <param name="settings">Settings of a semantic model reader.</param>
        public void Load(Stream source, LancerXmlReaderSettings settings)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            using (LancerXmlReader reader = new LancerXmlReader(source, settings))
            {
                // Content outside the semantic modeling namespace is rejected before anything is
                // read, and the current model is kept.
                if (reader.CheckCurrentNodeNamespace(XmlNamespace.SemanticModelNamespace))
                {
                    _model = _manager.Read(reader);
                    // This applies the read-only setting given at construction to each newly
                    // loaded model.
                    _model.IsReadOnly = _isReadOnlyModel;
                }
                else
                {
                    throw new SerializationException("The default schema is not valid or it's not specified.");
                }
            }
        }
        #endregion

        #region Save methods
        /// <summary>
        /// Saves definition of the semantic model into the file specified.
        /// </summary>
        /// <param name="file">Reference to the file to save the model definition to.</param>
        public void Save(FileInfo file)
        {
            if (file == null)
            {
                throw new ArgumentNullException("file");
            }

            // FileMode.Create truncates an existing file, so a failing write leaves a partial
            // file.
            using (FileStream output = file.Open(FileMode.Create))
            {
                this.Save(output);
            }
        }

        /// <summary>
        /// Save definition into the stream
        /// </summary>
        /// <param name="target">Stream to write the definition to.</param>
        public void Save(Stream target)
        {
            if (target == null)
            {
                throw new ArgumentNullException("target");
            }

            // Disposing the writer flushes buffered output into the target stream.
            using (XmlWriter output = XmlWriter.Create(target, new XmlWriterSettings { Indent = true }))
            {
                this.Save(output);
            }
        }

        /// <summary>
        /// Saves definition of the semantic model into the file specified.
        /// </summary>
        /// <param name="writer">The writer injected to save the model to a stream.</param>
        private void Save(XmlWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            // Temporarily protect the model from changes to make sure it is in a 
            // valid state before saving to xml.
            bool origReadOnlyValue = _model.IsReadOnly;
            try
            {
                // The model is read-only only while it is written; the finally block restores the
                // caller's setting even if writing throws.
                _model.IsReadOnly = true;
                _manager.Write(_model, new LancerXmlWriter(writer));
                return;
            }
            finally
            {
                _model.IsReadOnly = origReadOnlyValue;
            }
        }
        #endregion

        private IDataSourceViewReader OnDataSourceViewReaderResolve(object sender, Serialization.ResolveEventArgs args)
        {
            // The provider is created once from the first resolve request and then reused for all
            // later reads and writes, whatever provider those request.
            if (_dataSourceViewProvider == null)
            {
                InstantiateDataSourceViewProvider(args.Provider);
            }

            if (_dataSourceViewProvider == null)
            {
                // A null reader is returned when no provider could be created; the error has
                // already been traced.
                return null;
            }

            return _dataSourceViewProvider.CreateReader();
        }

        private IDataSourceViewWriter OnDataSourceViewWriterResolve(object sender, Serialization.ResolveEventArgs args)
        {
            if (_dataSourceViewProvider == null)
            {
                InstantiateDataSourceViewProvider(args.Provider);
            }

            if (_dataSourceViewProvider == null)
            {
                // A null writer is returned when no provider could be created.
                return null;
            }

            return _dataSourceViewProvider.CreateWriter();
        }

        private void InstantiateDataSourceViewProvider(string provider)
        {
            try
            {
                if (string.IsNullOrEmpty(provider))
                {
                    // An empty or missing provider name uses the default relational provider.
                    provider = "QuaveRen.DataModel.RelationalProvider.RelationalDataSourceViewProvider, QuaveRen.DataModel.RelationalProvider";
                }

                // Type.GetType is called without throwing and ignoring case, so an unknown name
                // gives null, and the next line then throws into the catch below.
                Type providerType = Type.GetType(provider, false, true);
                // A type that does not implement IDataSourceViewProvider leaves the field null
                // instead of throwing.
                _dataSourceViewProvider = (providerType.Assembly.CreateInstance(providerType.FullName)) as IDataSourceViewProvider;
            }
            catch (Exception ex)
            {
                StringBuilder strBuilder = new StringBuilder();
                strBuilder.AppendFormat("There was an error on attempt to resolve a reference to data source view provider type: {0}.", provider);
                strBuilder.AppendLine();
                strBuilder.AppendLine(ex.Message);

                // Resolution failures are traced rather than thrown, and callers then receive a
                // null reader or writer.
                DiagContext.SemanticModeling.TraceError(strBuilder.ToString());
            }
        }
    }
}
