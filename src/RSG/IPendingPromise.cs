namespace RSG
{
    /// <summary>
    /// Non-generic counterpart to IPendingPromise.
    /// </summary>
    public interface IPendingPromise : IRejectable
    {
        int Id { get; }
        /// <summary>
        /// Resolve takes no value here, while the generic form passes PromisedT. Both reject
        /// through IRejectable.
        /// </summary>
        void Resolve();
        void ReportProgress(float progress);
    }

    /// <summary>
    /// Represents a promise in the pending state, which can be resolved or rejected.
    /// </summary>
    public interface IPendingPromise<PromisedT> : IRejectable
    {
        int Id { get; }
        void Resolve(PromisedT value);
        void ReportProgress(float progress);
    }
}
