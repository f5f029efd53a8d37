using Xunit;

// The program keeps its state in statics (settings, logger) and the stand-ins read environment
// variables, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
