namespace QuaveRen.Server
{
    /// <summary>
    /// A query object over items of <typeparamref name="TSource"/> that yields a
    /// <typeparamref name="TResult"/>; the store that runs it decides by its type what to select.
    /// </summary>
    public interface IQuery<TSource, TResult>
    {
    }
}
