// The program keeps its settings in one file beside the binaries, cached statically: tests that
// change settings must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
