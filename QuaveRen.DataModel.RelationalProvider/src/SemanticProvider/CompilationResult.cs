using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using QuaveRen.DataModel.SemanticModeling;

namespace QuaveRen.DataModel.SemanticProvider.Compilation
{
    /// <summary>
    /// The errors and warnings found when a semantic model is compiled against its data source
    /// view.
    /// </summary>
    public sealed class CompilationResult
    {
        private readonly ReadOnlyCollection<Error> _errors;

        public CompilationResult(IEnumerable<Error> errors)
        {
            _errors = new List<Error>(errors).AsReadOnly();
        }

        /// <summary>
        /// Gets whether the model compiled: no error of level <see cref="ErrorLevel.Error"/>.
        /// </summary>
        public bool IsSuccessful
        {
            get { return !_errors.Any(x => x.Level == ErrorLevel.Error); }
        }

        /// <summary>
        /// Gets the errors and warnings, in the order they were found.
        /// </summary>
        public ReadOnlyCollection<Error> Errors
        {
            get { return _errors; }
        }
    }
}
