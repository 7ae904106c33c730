using Xunit;

// The debuggee runs in the test process; sessions run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
