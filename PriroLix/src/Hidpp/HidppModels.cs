namespace PriroLix.Hidpp;

/// <summary>How a device is reached: through a receiver of a given protocol, or directly.</summary>
public enum ReceiverKind
{
    /// <summary>
    /// Values are not numbered explicitly, so reordering changes any stored integer form.
    /// </summary>
    Bolt,
    Unifying,
    Direct,
    Lightspeed,
}

/// <summary>
/// Classification of an incoming report.
/// </summary>
public enum MatchKind
{
    None,
    /// <summary>Reply to our call.</summary>
    Reply,
    /// <summary>HID++ 1.0 error message.</summary>
    Error10,
    /// <summary>HID++ 2.0 feature error.</summary>
    Error20,
}

public enum ResponseStatus
{
    /// <summary>
    /// WriteFailed differs from Timeout: the request never left, rather than getting no reply.
    /// </summary>
    Ok,
    Error10,
    Error20,
    Timeout,
    WriteFailed,
}
