using System.Windows;

namespace PriroLix.App;

/// <summary>Asks for the name a device goes by; a blank name gives it back the name its data reports.</summary>
public partial class RenameWindow : Window
{
    public RenameWindow(string currentName, string dataName)
    {
        WindowTheme.Apply(this);
        InitializeComponent();
        Prompt.Text = $"The name shown for this device. Leave it empty to show \"{dataName}\".";
        NameBox.Text = currentName;
        Loaded += (_, _) => { NameBox.Focus(); NameBox.SelectAll(); };
    }

    /// <summary>The trimmed name, or null when it was left blank.</summary>
    public string? NewName => string.IsNullOrWhiteSpace(NameBox.Text) ? null : NameBox.Text.Trim();

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
}
