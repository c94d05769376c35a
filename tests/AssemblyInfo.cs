using Xunit;

// The tests share process-wide state (QUARATIA_DATA, XDG_CONFIG_HOME, the emulated registry and the
// modules' static settings), so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
