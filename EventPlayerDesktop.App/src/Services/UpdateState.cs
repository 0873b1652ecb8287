using EventPlayerDesktop.Core.Update;

namespace EventPlayerDesktop.App.Services;

/// <summary>The newest release found by the last check; drives the update badge.</summary>
public static class UpdateState
{
    public static AppUpdateInfo? Latest { get; private set; }

    public static bool HasNewVersion => Latest is not null;

    /// <summary>May fire off the UI thread.</summary>
    public static event EventHandler? Changed;

    public static void Set(AppUpdateInfo? latest)
    {
        Latest = latest;
        Changed?.Invoke(null, EventArgs.Empty);
    }
}
