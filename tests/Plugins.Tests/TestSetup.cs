using Xunit;

// The host stand-in keeps one environment per process (EnvironmentManager.Instance), so the
// collections that start hosts run one after the other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
