/*
 * A named field and its lookup values.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts
{
    [DataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public class LookupField
    {
        /// <summary>
        /// Values starts as an empty list when built in code, so callers can add to it without a
        /// null check.
        /// </summary>
        public LookupField()
        {
            this.Values = new LookupFieldValues();
        }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public LookupFieldValues Values { get; set; }
    }
}
