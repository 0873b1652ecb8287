namespace EventPlayerDesktop.App.Services;

/// <summary>Which account level unlocks a surface.</summary>
public enum FeatureTier { Free, Login, Premium }

/// <summary>The surfaces that may sit behind an account.</summary>
public enum AppFeature
{
    Sampler, EmergencySamples, SamplesAdmin,
    AllEvents, GlobalRules, Notifications, Groups, Accounts, Devices, Roles,
    EchoFx, AlfybeatFx, FrozenFx, ShardersFx, SiroccoFx,
}

/// <summary>
/// The tier order Free, Login, Premium follows the enum's declaration.
/// </summary>
public static class FeatureCatalog
{
    /// <summary>The account level each surface needs; anything not listed is free.</summary>
    public static FeatureTier TierOf(AppFeature feature) => feature switch
    {
        AppFeature.EchoFx or AppFeature.AlfybeatFx => FeatureTier.Login,
        AppFeature.FrozenFx or AppFeature.ShardersFx or AppFeature.SiroccoFx => FeatureTier.Premium,
        _ => FeatureTier.Free,
    };
}
