/*
 * Holds the values every window shares: the program's web page, a check for web addresses, and the
 * release notes. IsWebAddress accepts a string only when it parses as an absolute URI whose scheme
 * is http or https. A relative path fails TryCreate with UriKind.Absolute, and schemes such as
 * file or mailto fail the scheme test. ReleaseNotes pairs each version with its note and keeps the
 * newest release as the first entry, so a reader wanting the latest release takes index zero.
 */
namespace PriroLix.Core;

// Basic application info shared by all windows.
public static class AppInfo
{
    /// <summary>
    /// Being a const, its value is copied into the compiled code of any assembly that references
    /// it, so changing it means rebuilding those callers as well. It is an absolute https address,
    /// so IsWebAddress accepts it.
    /// </summary>
    public const string Website = "https://www.pelnoza.example/battery-monitor/";

    // Only absolute http and https addresses count as web addresses.
    public static bool IsWebAddress(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
           && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    // Newest first.
    public static IReadOnlyList<(string Version, string Note)> ReleaseNotes { get; } = new[]
    {
        ("0.6.1", "A device that was asleep when the program started is no longer announced as turned off and back when it wakes up."),
        ("0.6.0", "Batteries of other Bluetooth devices too (headphones, game controllers, other makes), and Logitech Lightspeed receivers. Give a device a name of your own. Low-battery reminders every hour or every 4 hours, an alert sound, and one more call at 5%. Notifications when a device turns off or comes back, and when a charging device reaches a level you choose. The window hides during full-screen games and videos and comes back afterwards. The tray icon can take the device's own shape, and a left click can show every device. Devices are read again after the PC wakes up. Defaults in Settings now puts every setting back."),
        ("0.5.7", "Battery history: a date at the left edge no longer sits on the 0% label."),
        ("0.5.6", "The tray number shows 100 when every device is full; it showed 10."),
        ("0.5.5", "Battery history: the 100% label is no longer cut off, and the line runs up to now while the level has not changed since the last reading."),
        ("0.5.4", "Settings, About and Update follow Windows' dark or light mode. Battery history: a chart of each device's level over a day, a week or two weeks. While charging, the tooltips say when the battery will be full. One tray icon per device, or one icon that follows the device you choose. A device can have its own amber and red limits."),
        ("0.5.3", "Shows how long a battery should last (\"about 6 days left\") in the tooltips. A notification when a charging device is full. Right-click a device to hide it; Settings shows it again. The tray icon can show the lowest level as a number. About shows the pelnoza mark."),
        ("0.5.2", "Reads Logitech devices connected over Bluetooth, without a receiver. A device on both a receiver and Bluetooth is listed once. The tray icon shows a bolt while any device is charging. Installed apps shows the version that runs."),
        ("0.5.1", "Starting a newer version closes the older one that is running; no need to exit it first."),
        ("0.5.0", "Check for updates (window menu, tray menu, About): finds a newer version on www.pelnoza.example, downloads it after you agree, checks its signature and replaces this one. The program goes online only then."),
        ("0.4.5", "The exe's name carries its version, and its Properties › Details are filled in. Start with Windows moves to the newest version you start."),
        ("0.4.4", "New Settings window. The colour of the battery bars can be chosen (six colours); the tray icon follows it."),
        ("0.4.3", "Copyright Alex Sample. About shows \"Powered by pelnoza\"."),
        ("0.4.2", "About links to the program's web page at www.pelnoza.example."),
        ("0.4.1", "Says so when a Unifying receiver cannot be read because another driver holds it (for example one left behind by Logitech SetPoint), instead of ignoring it."),
        ("0.4.0", "Runs on .NET 10: under 0.5 MB to download and about 5 MB of RAM (0.3.1: 71 MB and 107 MB). Needs the .NET 10 Desktop Runtime; if it is missing, Windows offers Microsoft's download."),
        ("0.3.1", "New app icon. About shows the version history and a link to the website."),
        ("0.3.0", "English interface and a new name. Unifying receivers and the older battery reports (Battery Status, Battery Voltage). One self-contained exe."),
        ("0.2.0", "Tray icon, Settings and About windows, charging animation, low-battery notification."),
        ("0.1.0", "First version: live battery level of Logi Bolt devices in a small always-on-top window."),
    };
}
