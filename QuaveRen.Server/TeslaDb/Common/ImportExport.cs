using System.Collections.Generic;

namespace TeslaDb.Common
{
    /// <summary>What an imported access control list does to the list a document already has.</summary>
    public enum SharingBehavior
    {
        /// <summary>The imported entries are added to the existing ones.</summary>
        Merge = 0,
        /// <summary>The imported entries replace the existing ones.</summary>
        Overwrite = 1
    }

    public class ImportOptions
    {
        public ImportOptions()
        {
            ImportAcl = true;
            ImportContent = true;
        }

        /// <summary>The stream is a zip archive; otherwise it is one JSON document.</summary>
        public bool Zip { get; set; }

        public bool ImportAcl { get; set; }

        public bool ImportContent { get; set; }

        public SharingBehavior SharingBehavior { get; set; }
    }

    public class ExportOptions
    {
        public ExportOptions()
        {
            IncludeAcl = true;
            IncludeContent = true;
        }

        /// <summary>Names of the collections to write; null writes every collection.</summary>
        public ISet<string> Include { get; set; }

        public bool IncludeAcl { get; set; }

        public bool IncludeContent { get; set; }

        /// <summary>Write a zip archive; otherwise one JSON document.</summary>
        public bool Zip { get; set; }
    }
}
