using System.Runtime.CompilerServices;

// The program keeps its settings in one file beside the binaries, cached statically: tests that
// change settings must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriteNix.Tests;

internal static class FreshSettings
{
    /// <summary>Each test run starts from a program with no saved settings or local mappings.</summary>
    [ModuleInitializer]
    internal static void Clear()
    {
        foreach (var file in new[] { "oigw.enc", "internal.db" })
            File.Delete(Path.Combine(AppContext.BaseDirectory, file));
        // The pages wait on the stand-ins over HTTP; a loaded CI machine needs more than bUnit's one second.
        Bunit.BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(15);
    }
}
