using System;

namespace QuaveRen.DataModel.SemanticModeling
{
    /// <summary>
    /// Supports strongly typed cloning.
    /// </summary>
    /// <typeparam name="T">The type of the clone.</typeparam>
    public interface ICloneable<T> : ICloneable
    {
        /// <summary>
        /// Creates a new object that is a copy of the current instance.
        /// </summary>
        /// <returns>A copy of the current instance.</returns>
        new T Clone();
    }
}
