/*
 * Holds two independent flags, Recursive and IncludeSelf. Both are false after the parameterless
 * constructor; the other constructor sets both at once. Role exposes one of these through its
 * Recursion property.
 */
namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    public class Recursion
    {
        private bool _recursive;
        private bool _includeSelf;

        public Recursion()
        {
        }

        public Recursion( bool recursive, bool includeSelf )
        {
            _recursive = recursive;
            _includeSelf = includeSelf;
        }

        public bool Recursive
        {
            get { return _recursive; }
            set { _recursive = value; }
        }

        public bool IncludeSelf
        {
            get { return _includeSelf; }
            set { _includeSelf = value; }
        }

    }
}
