/*
 * Fills the about window with the running assembly's version and the release notes. When
 * Distribution.Store is set, it hides the update button and replaces the description text. The
 * website line appears only when the configured address passes IsWebAddress, and the click handler
 * checks it again before passing it to the shell.
 */
using System.Diagnostics;
using System.Windows;

namespace PriroLix.App;

public partial class AboutWindow : Window
{
    /// <summary>
    /// Null leaves the update button doing nothing.
    /// </summary>
    public Action? CheckForUpdates { get; init; }

    public AboutWindow() { WindowTheme.Apply(this); InitializeComponent();
        VersionText.Text = "Version " + (typeof(AboutWindow).Assembly.GetName().Version?.ToString(3) ?? "?");
        // Each note is projected so the list's bindings see Version and Notes.
        History.ItemsSource = Core.AppInfo.ReleaseNotes.Select(n => new { n.Version, Notes = n.Note }).ToList();
        if (Distribution.Store) {
            UpdateButton.Visibility = Visibility.Collapsed;
            WhatItDoes.Text = "It only reads battery information, from the receiver or the Bluetooth device; it never changes device settings and works alongside Logi Options+. It never goes online; updates come from the Microsoft Store.";
        }
        if (Core.AppInfo.IsWebAddress(Core.AppInfo.Website)) {
            // new Uri throws on a string it can't parse, so it runs only after the IsWebAddress
            // check; only the host is shown, with the full address in the tooltip.
            WebsiteText.Text = new Uri(Core.AppInfo.Website).Host;
            WebsiteLink.ToolTip = Core.AppInfo.Website;
            WebsiteLine.Visibility = Visibility.Visible;
        }
    }

    void OnWebsite(object sender, RoutedEventArgs e) {
        // Checked again here, since with UseShellExecute the shell opens whatever the string
        // names, not only a web page.
        if (!Core.AppInfo.IsWebAddress(Core.AppInfo.Website)) return;
        try { Process.Start(new ProcessStartInfo(Core.AppInfo.Website) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { Core.Log.Write("Website could not be opened: " + ex.Message); }
    }

    void OnCheckForUpdates(object sender, RoutedEventArgs e) => CheckForUpdates?.Invoke();
    void OnClose(object sender, RoutedEventArgs e) => Close();
}
