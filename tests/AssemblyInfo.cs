using Xunit;

// The WinForms and ASP.NET app domains the tests start are not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
