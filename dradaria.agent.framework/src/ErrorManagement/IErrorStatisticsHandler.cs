namespace dradaria.agent.framework.ErrorManagement
{
    /// <summary>
    /// Keeps the errors of one kind and tells when there have been too many.
    /// </summary>
    public interface IErrorStatisticsHandler
    {
        /// <summary>
        /// Number of errors kept.
        /// </summary>
        int Count { get; }

        /// <summary>
        /// True when the kept errors exceed the handler's threshold.
        /// </summary>
        bool IsThresholdExceeded { get; }

        /// <summary>
        /// The latest error, null when there is none.
        /// </summary>
        ErrorInfo CurrentError { get; }

        void Clear();
    }
}
