using Xunit;

// The agent's settings, schedulers and stand-in state are process-wide singletons, so test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
