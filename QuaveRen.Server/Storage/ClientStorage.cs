/*
 * Declares option structs and a disposable client interface for document storage: Upload sends a
 * stream and returns a typed envelope, while the other methods return streams for a document or
 * model.
 */
using System;
using System.IO;
using QuaveRen.Server.Documents;
using TeslaDb.Common;

namespace QuaveRen.Server.Storage
{
	[Serializable]
	public struct DownloadOptions
	{
		public bool ResolveNames;
	}

	public enum OverwriteBehavior
	{
		Fail,
		ReplaceExisting,
		CreateNew,
	}

	[Serializable]
	public struct UploadOptions
	{
		public string Name;
		public string Comment;
		public string Description;
		public string[] Tags;
		public bool IsDefault;
		public string MimeType;
		public bool DontPatchReferences;
		public OverwriteBehavior OverwriteBehavior;
		public bool SkipValidation;
		public string ConnectionString;
		public bool IsTemporary;
	}

	public interface IRestStorageClient : IDisposable
	{
		IDocumentEnvelope<T> Upload<T> (DocumentId id, Stream data, UploadOptions options) where T : Document;
		/// <summary>
		/// The default argument is a zero-initialized struct, so ResolveNames is false unless the
		/// caller sets it.
		/// </summary>
		Stream Download<T> (DocumentId id, int? version, DownloadOptions options = new DownloadOptions())
			where T : Document;
		Stream GetContent<T> (DocumentId id, int? version)
			where T : Document;
		Stream DownloadModel (string modelId, int? version);
	}
}
