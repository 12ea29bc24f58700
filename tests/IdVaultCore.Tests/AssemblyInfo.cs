using Xunit;

// The tests share one vault and one web-services stand-in: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
