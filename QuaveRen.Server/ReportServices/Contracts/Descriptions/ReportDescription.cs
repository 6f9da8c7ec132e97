using QuaveRen.Server.Documents;
using System;
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Descriptions
{
    using Descriptions;

    /// <summary>
    /// Represents a report description.
    /// </summary>
    [DataContract(Namespace = ServerNamespaces.Contracts)]
    public class ReportDescription : ItemDescription
    {
        /// <summary>
        /// Gets or sets a report version.
        /// </summary>
        [DataMember]
        public int Version { get; set; }

        /// <summary>
        /// Gets or sets a report type. 
        /// </summary>
        /// <value>The report type.</value>
        [DataMember]
        public ReportType ReportType { get; set; }

        /// <summary>
        /// Gets or sets an optional description.
        /// </summary>
        [DataMember]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the current version comment.
        /// </summary>
        [DataMember]
        public string LastChangeComment { get; set; }

        /// <summary>
        /// Gets or sets a model id that is used by a report version.
        /// </summary>
        [DataMember]
        public string ModelId { get; set; }

        /// <summary>
        /// Gets or sets the name of the model.
        /// </summary>
        /// <value>The name of the model.</value>
        [DataMember]
        public string ModelName { get; set; }

        /// <summary>
        /// Gets or sets a model version that is used by a report version.
        /// </summary>
        [DataMember]
        public int ModelVersion { get; set; }

        /// <summary>
        /// Gets or sets the report's model permissions.
        /// </summary>
        /// <value>The report's model permissions.</value>
        [DataMember]
        public byte ModelPermissions { get; set; }

        /// <summary>
        /// Gets a value indicating whether the item is broken.
        /// </summary>
        /// <value><see langword="true" /> if item is broken; otherwise, <see langword="false" />.</value>
        [DataMember]
        public bool IsBroken { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether is parameterized.
        /// </summary>
        /// <value><see langword="true" /> if is parameterized; otherwise, <see langword="false" />.</value>
        [DataMember]
        public bool IsParametrized { get; set; }

        /// <summary>
        /// Gets or sets the theme id.
        /// </summary>
        /// <value>The theme id.</value>
        [DataMember]
        public string ThemeId { get; set; }

        /// <summary>
        /// Gets or sets an array of master report ids in the same order as ids of the report's sub reports.
        /// </summary>
        [DataMember]
        public string[] MasterReportIds { get; set; }

        /// <summary>
        /// Gets or sets an array of sub report ids in the same order as ids of the report's master reports.
        /// </summary>
        [DataMember]
        public string[] SubreportIds { get; set; }

        /// <summary>
        /// Gets or sets an assembly resource id.
        /// </summary>
        /// <value>An assembly resource id.</value>
        [DataMember]
        public string AssemblyResourceId { get; set; }

        /// <summary>
        /// Gets or sets the report's class name.
        /// </summary>
        /// <value>The report's class name.</value>
        [DataMember]
        public string ClassName { get; set; }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="ReportDescription"/>.
        /// </summary>
        /// <returns>
        /// Returns a <see cref="System.String"/> that represents current object.
        /// </returns>
        public override string ToString()
        {
            // Read-only when the bit with value 2 is clear, and all other bits are ignored. For
            // example, Permissions 3 gives 3 & 2 = 2, so it is not read-only. Permissions 1 or 5
            // gives 0, so it is read-only, and so is Permissions 0.
            var isReadOnly = (Permissions & 2) == 0;
            // Extends the base format with the read-only state, report type and parameterization,
            // but does not call the base method. Dates are converted with ToLocalTime as in the
            // base. Fields such as Version, ModelId and ThemeId are not printed.
            return string.Format(
                "{{Id: {0}; Name:{1}; CreationDate:{2}; ModifiedDate:{3}; IsReadOnly:{4}; ReportType:{5}; IsParametrized:{6}}}",
                Id ?? "<null>",
                Name ?? "<null>",
                CreationDate.ToLocalTime(),
                ModifiedDate.ToLocalTime(),
                isReadOnly,
                ReportType,
                IsParametrized);
        }
    }
}
