namespace QuaveRen.Server.Remoting
{
    /// <summary>
    /// Used to communicate to the client retry mechanism whether the operation should be repeated.
    /// </summary>
    /// <param name="attempt">The number of the operation attempt to be executed. Zero indicates the first execution.</param>
    /// <returns>True indicates that the operation should be repeated. False indicates that the operation should not be retried.</returns>
    public delegate bool RetryPolicy (int attempt);
}
