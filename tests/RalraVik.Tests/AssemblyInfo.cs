using Xunit;

// The stand-in engine is one player with static state, as Unity is: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
