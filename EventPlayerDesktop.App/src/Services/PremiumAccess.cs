using System.Globalization;

namespace EventPlayerDesktop.App.Services;

/// <summary>
/// The local trial: trial.txt holds the trial's end as an ISO 8601 date/time. A missing, unreadable
/// or expired file means no trial. Nothing in the program creates or extends the file.
/// </summary>
public sealed class PremiumAccess
{
    private readonly string _trialPath;

    public PremiumAccess()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EventPlayerDesktop", "trial.txt"))
    {
    }

    public PremiumAccess(string trialPath) => _trialPath = trialPath;

    private DateTime? TrialEndsAt
    {
        get
        {
            try
            {
                return File.Exists(_trialPath)
                    && DateTime.TryParse(File.ReadAllText(_trialPath).Trim(), CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var end)
                    ? end
                    : null;
            }
            catch
            {
                return null;
            }
        }
    }

    public bool IsTrialActive => TrialEndsAt is { } end && DateTime.UtcNow < end;

    /// <summary>Whole days left, rounded up; 0 without an active trial.</summary>
    public int TrialDaysLeft => TrialEndsAt is { } end && DateTime.UtcNow < end
        ? (int)Math.Ceiling((end - DateTime.UtcNow).TotalDays)
        : 0;
}
