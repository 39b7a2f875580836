using System.Runtime.CompilerServices;

namespace Dortetro.Analysis.MultipleComparisons.Adapters;

/// <summary>
/// Registration order here is the order adapters are added to the registry.
/// </summary>
internal static class PostHocRegistryBootstrap
{
    /// <summary>
    /// Module initializer — runs once when the assembly is
    /// loaded, registering all current adapters. Adding a new adapter = one
    /// new line here.
    /// </summary>
    [ModuleInitializer]
    public static void Register()
    {
        // Each adapter is a single shared instance for the life of the process, so Compute must
        // not keep per-call state in fields.
        PostHocRegistry.Register(new TukeyPostHoc());
        PostHocRegistry.Register(new FisherLsdPostHoc());
        PostHocRegistry.Register(new ScheffePostHoc());
        PostHocRegistry.Register(new SidakPostHoc());
        PostHocRegistry.Register(new BonferroniPostHoc());
        PostHocRegistry.Register(new GamesHowellPostHoc());
        PostHocRegistry.Register(new DunnettPostHoc());
        PostHocRegistry.Register(new DunnPostHoc());
        PostHocRegistry.Register(new ConoverImanPostHoc());
        PostHocRegistry.Register(new SteelDwassPostHoc());
    }
}
