using System;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
namespace EventPlayerDesktop.App.ViewModels;
public partial class MainWindowViewModel : ObservableObject, IDisposable
{
    private static string RestoreLastSessionPreferencePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EventPlayerDesktop", "restore-last-session.txt");

    /// <summary>
    /// Persists the toggle to restore-last-session.txt ("1" or "0"); nothing here reloads the
    /// session, so the value takes effect on a later start.
    /// </summary>
    partial void OnRestoreLastSessionChanged(bool value)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RestoreLastSessionPreferencePath)!);
            File.WriteAllText(RestoreLastSessionPreferencePath, value ? "1" : "0");
        }
        catch
        {
        }
    }

    /// <summary>A number kept in its own file beside the other preferences; fallback when missing or unreadable.</summary>
    private static double LoadNumberPreference(string fileName, double fallback)
    {
        try
        {
            var path = Path.Combine(Path.GetDirectoryName(RestoreLastSessionPreferencePath)!, fileName);
            return File.Exists(path) && double.TryParse(File.ReadAllText(path).Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : fallback;
        }
        catch
        {
            return fallback;
        }
    }

    private static void SaveNumberPreference(string fileName, double value)
    {
        try
        {
            var folder = Path.GetDirectoryName(RestoreLastSessionPreferencePath)!;
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, fileName), value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        catch
        {
        }
    }

    /// <summary>On unless the file holds exactly "0".</summary>
    private static bool LoadRestoreLastSessionPreference()
    {
        try
        {
            return !File.Exists(RestoreLastSessionPreferencePath)
                || File.ReadAllText(RestoreLastSessionPreferencePath).Trim() != "0";
        }
        catch
        {
            return true;
        }
    }
}
