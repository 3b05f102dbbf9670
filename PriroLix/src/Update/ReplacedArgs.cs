namespace PriroLix.Update;

/// <summary>
/// What the updater tells the copy it starts: that it is the one replacing another copy,
/// given by that copy's executable and process id after the switch.
/// </summary>
public sealed record ReplacedArgs(string OldExe, int OldProcessId)
{
    /// <summary>The command-line switch followed by the executable and the process id.</summary>
    public const string Switch = "--replaced";

    /// <summary>The values following <see cref="Switch"/> on the command line, or
    /// <see langword="null"/> if it is not there with an executable and a process id.</summary>
    public static ReplacedArgs? Parse(IReadOnlyList<string> args)
    {
        // Stopping two short of the end keeps both values in range; an occurrence with an empty
        // executable or an id not above zero is skipped, and the first whole one wins.
        for (var i = 0; i + 2 < args.Count; i++)
        {
            if (args[i] == Switch && args[i + 1].Length > 0
                && int.TryParse(args[i + 2], out var processId) && processId > 0)
                return new ReplacedArgs(args[i + 1], processId);
        }
        return null;
    }
}
