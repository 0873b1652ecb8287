namespace EventPlayerDesktop.App.Services;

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
        AppFeature.PadPlayer => FeatureTier.Premium,
        _ => FeatureTier.Free,
    };
}
