using Xunit;

// The tests share one sample installation (and the web apps' sessions), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
