// Test-run settings: the tests share one process-wide emulated registry (MONO_REGISTRY_PATH) and
// the program's common data folders, so they run one at a time.
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
