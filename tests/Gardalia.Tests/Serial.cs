using Xunit;

// The tests share one host process and its last-used user, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
