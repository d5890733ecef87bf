using Xunit;

// The log, the settings files and the host stand-in's model are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
