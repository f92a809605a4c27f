namespace PolicyExecutionEngine
{
    /// <summary>
    /// State of a policy instance in the ResultsStore. The numbers are the status codes callers of
    /// the agent read back (2 to 7: none, queued, reading, started, executing, done).
    /// </summary>
    public enum PolicyStatus
    {
        None = 2,
        PendingOnServer = 3,
        Reading = 4,
        Started = 5,
        Running = 6,
        Done = 7
    }
}
