#region Using directives

using System;
using System.Runtime.Serialization;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Storage
{
	/// <summary>
	/// Represents base type of an item description.
	/// </summary>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/storage")]
    [KnownType(typeof(ReportDescription))]
    [KnownType(typeof(ReportVersionDescription))]
    [KnownType(typeof(ResourceDescription))]
    [KnownType(typeof(SemanticModelDescription))]
    [KnownType(typeof(SemanticModelDraftDescription))]
    [KnownType(typeof(SemanticModelVersionDescription))]
    [KnownType(typeof(StyleDescription))]
    [KnownType(typeof(TemporaryDescription))]
    [KnownType(typeof(ThemeDescription))]
    [KnownType(typeof(SharedPolicyTemplateDescription))]
	public class Description
	{
		/// <summary>
		/// Protected, so only the subclasses listed as known types are created. Those attributes
		/// let the serializer send any of them where a Description is declared.
		/// </summary>
		protected Description()
		{
		}

		#region Public properties

		/// <summary>
		/// Gets or sets the ID.
		/// </summary>
        [DataMember(IsRequired = true)]
        public String Id { get; set; }

		/// <summary>
		/// Gets or sets the name.
		/// </summary>
        [DataMember(IsRequired = true)]
        public String Name { get; set; }

		/// <summary>
		/// Gets or sets the creation date.
		/// </summary>
        [DataMember(IsRequired = true)]
        public DateTime CreationDate { get; set; }

		/// <summary>
		/// Gets or sets the identifier of the user who created the item.
		/// </summary>
        [DataMember(IsRequired = true)]
        public String CreatedBy { get; set; }
        
		/// <summary>
		/// Gets or sets the modified date.
		/// </summary>
        [DataMember(IsRequired = true)]
        public DateTime ModifiedDate { get; set; }

		/// <summary>
		/// Gets or sets the identifier of the user who modified the item.
		/// </summary>
        [DataMember(IsRequired = true)]
        public String ModifiedBy { get; set; }

        #endregion Public properties

        /// <summary>
        /// Returns Id, which can be null, for example when the description has not yet been filled
        /// in.
        /// </summary>
        public override string ToString()
        {
            return Id;
        }
	}
}
