using PriroLix.Core;

namespace PriroLix.App;

/// <summary>Whether Windows starts the program when the user signs in.</summary>
internal interface IStartWithWindows
{
    bool IsEnabled { get; }

    /// <summary>Turns it on or off; returns what is set afterwards.</summary>
    bool Set(bool on);
}

/// <summary>Start with Windows through the Run key, for this copy of the program.</summary>
internal sealed class RunKeyStartup(Autostart autostart) : IStartWithWindows
{
    public bool IsEnabled => autostart.IsEnabled;

    public bool Set(bool on)
    {
        if (on) autostart.Enable();
        else autostart.Disable();
        return autostart.IsEnabled;
    }
}
