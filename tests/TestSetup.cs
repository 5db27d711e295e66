using Xunit;

// SessionState and SettingsStore are static and read the settings folder from the environment,
// so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
