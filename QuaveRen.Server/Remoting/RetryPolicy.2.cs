namespace QuaveRen.Server.Remoting {

    /// <summary>
    /// Decides whether reinvocation of a failed WCF operation should be attempted.
    /// </summary>
    /// <param name="attempt">N-th attempt, 0-indexed.</param>
    /// <returns>False to stop retries.</returns>
    public delegate bool RetryPolicy( int attempt );

}
