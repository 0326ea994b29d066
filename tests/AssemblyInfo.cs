// The parts keep global state (NLog's configuration, the registry, default task managers), so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
