/*
 * An empty public class; as shown it holds no settings or behaviour.
 */
namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    public class LancerXmlWriterSettings
    {

    }
}
