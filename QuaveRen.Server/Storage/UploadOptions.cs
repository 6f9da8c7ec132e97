/*
 * Serializable settings for an upload: the name and descriptive text, tags, MIME type, overwrite
 * mode, connection string, and flags that skip validation or reference patching, mark the default,
 * or mark the upload temporary.
 */
using System;

namespace QuaveRen.Server.Storage
{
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
}
