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
