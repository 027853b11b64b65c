// The Android stand-in plays one device per process, so tests that use it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
