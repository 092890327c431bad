using Xunit;

// The tests share the registry and the wizard's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
