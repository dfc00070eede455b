using Xunit;

// The tax-device stand-in keeps one device per process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
