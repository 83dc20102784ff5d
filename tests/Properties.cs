using Xunit;

// The tests share the registry, the environment and the log of one process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
