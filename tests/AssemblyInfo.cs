// The tests share one set of started replacements (databases, MongoDB, sign-in services).
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
