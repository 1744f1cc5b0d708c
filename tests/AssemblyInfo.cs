using Xunit;

// The tests drive Windows Forms and the device stand-ins; under Mono they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
