/*
 * Shows an about window with a version string and a logo matched to the theme, plus buttons to
 * close, check for updates and open two fixed web pages. The update check runs against the owner
 * window when there is one, closing this dialog first.
 */
using EventPlayerDesktop.App.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;

namespace EventPlayerDesktop.App.Views;

public partial class AboutDialog : Window
{
    private const string OfficialWebsiteUrl = "https://www.product-site.example";
    private const string IcpQueryUrl = "https://beian.miit.gov.cn";

    /// <summary>
    /// Chains with an empty string, so the version text starts blank.
    /// </summary>
    public AboutDialog()
        : this(string.Empty)
    {
    }

    public AboutDialog(string version)
    {
        InitializeComponent();
        VersionText.Text = version;
        // Uses the white logo under the dark theme and the black one otherwise, including when no
        // application is current.
        using var logo = AssetLoader.Open(new Uri(
            $"avares://EventPlayerDesktop.App/Assets/{(Application.Current?.ActualThemeVariant == ThemeVariant.Dark ? "app_logo_wh.png" : "app_logo_bk.png")}"));
        AppLogo.Source = new Bitmap(logo);
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();

    private async void CheckUpdate_Click(object? sender, RoutedEventArgs e)
    {
        var owner = Owner as Window ?? this;
        // When there is an owner, this dialog closes and the check is tied to the owner. Without
        // one, the dialog stays open and hosts the check itself.
        if (!ReferenceEquals(owner, this))
        {
            Close();
        }

        await UpdateCoordinator.CheckAsync(owner, manual: true);
    }

    private void OpenWebsite_Click(object? sender, RoutedEventArgs e)
        => Open(OfficialWebsiteUrl);

    private void OpenIcp_Click(object? sender, RoutedEventArgs e)
        => Open(IcpQueryUrl);

    private void Open(string url)
    {
        var launcher = TopLevel.GetTopLevel(this)?.Launcher;
        if (launcher is null)
        {
            // Without a launcher the click does nothing.
            return;
        }

        // The launch task is discarded, so its result is never observed.
        _ = launcher.LaunchUriAsync(new Uri(url));
    }
}
