/*
 * List of message strings serialized as a collection contract; ValidationError uses it for
 * warnings and errors.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaveRen.Server.ReportServices.Contracts.Errors
{
    [CollectionDataContract(Namespace = "http://schemas.reportvendor.example/quaverenserver")]
    public class NoticeType:List<string>
    { }
}
