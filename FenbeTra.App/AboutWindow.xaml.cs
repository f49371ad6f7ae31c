using System;
using System.Diagnostics;
using System.Windows;

namespace FenbeTra.App
{
    public partial class AboutWindow : Wpf.Ui.Controls.FluentWindow
    {
        private const string WebsiteUrl = "https://vendor.example/mdvizor/";

        /// <summary>
        /// Passing null for the name hides the licence block entirely, whatever the expiry.
        /// </summary>
        public AboutWindow()
            : this(null, null)
        {
        }

        public AboutWindow(string? licensedToName, DateTime? licenseExpiresAtUtc)
        {
            InitializeComponent();

            // Show the assembly version as "Version major.minor.build".
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            VersionText.Text = version is null ? "Version unknown" : $"Version {version.Major}.{version.Minor}.{version.Build}";

            // No licence name: hide the whole licence block.
            if (licensedToName is null)
            {
                LicensedToText.Visibility = Visibility.Collapsed;
                LicenseExpiresText.Visibility = Visibility.Collapsed;
            }
            else
            {
                // An empty name is not null, so it still shows "Licensed to: " with nothing after
                // it.
                LicensedToText.Text = "Licensed to: " + licensedToName;
                // The expiry is stored in UTC and shown as a local calendar date, so near midnight
                // the shown day can differ from the UTC day.
                LicenseExpiresText.Text = licenseExpiresAtUtc is { } expires
                    ? $"Valid until: {expires.ToLocalTime():d. M. yyyy}"
                    : "";
                // Licences without an expiration don't show the line.
                LicenseExpiresText.Visibility = licenseExpiresAtUtc is { }
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            WebsiteLinkText.Text = WebsiteUrl;
        }

        private void OnWebsiteLinkClick(object sender, RoutedEventArgs e)
        {
            // UseShellExecute is needed on .NET to open a URL in the default browser; without it
            // Process.Start tries to run the URL as an executable and throws.
            Process.Start(new ProcessStartInfo(WebsiteUrl) { UseShellExecute = true });
        }

        private void OnCreditsClick(object sender, RoutedEventArgs e)
        {
            // The owner keeps the credits dialog stacked over this one.
            var dialog = new CreditsWindow { Owner = this };
            // Modal, so this window stays blocked until the credits dialog closes.
            dialog.ShowDialog();
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
            => Close();
    }
}
