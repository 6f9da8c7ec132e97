/*
 * Pairs a label expression with a value expression; both are plain settable properties.
 */
namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    public class ParameterValue
    {
        public Expression Label
        {
            get; 
            set;
        }

        public Expression Value
        {
            get; 
            set;
        }
    }
}
