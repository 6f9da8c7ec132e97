/*
 * Holds one report parameter's name and value as kept inside a data snapshot.
 */
namespace QuaveRen.Server.Runner.Executing.DDR
{
    internal class DataParameter
    {
        public string Name { get; set; }

        public object Value { get; set; }
    }
}
