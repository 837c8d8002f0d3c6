using Xunit;

// Setting and CurrentContract are static, so the tests must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
