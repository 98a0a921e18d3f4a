using Xunit;

// The stand-in host is one per process, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
