/*
 * Supplies a semantic model through a single parameterless call.
 */
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    internal interface IModelProvider
    {
        SemanticModel GetModel();
    }
}
