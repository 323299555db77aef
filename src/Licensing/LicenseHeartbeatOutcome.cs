namespace Nop.Plugin.Misc.SalesChatbot.Licensing;

/// <summary>
/// The outcome of a heartbeat: whether the server call ran at all, and if so whether it came back with a
/// token, so callers need not derive that from a status string.
/// </summary>
public sealed record LicenseHeartbeatOutcome
{
    #region Properties

    /// <summary>
    /// False when there was nothing to call home to.
    /// </summary>
    public bool Ran { get; init; }

    /// <summary>
    /// True when a token came back. Only meaningful when <see cref="Ran"/> is true.
    /// </summary>
    public bool Succeeded { get; init; }

    /// <summary>
    /// The server's own status, set on success.
    /// </summary>
    public string Status { get; init; }

    /// <summary>
    /// Present only when refused or errored.
    /// </summary>
    public string Error { get; init; }

    #endregion

    #region Factories

    /// <summary>
    /// Status and Error stay null here; check Ran before reading Succeeded.
    /// </summary>
    public static LicenseHeartbeatOutcome Disabled() => new()
    {
        Ran = false
    };

    /// <summary>
    /// Error stays null on success.
    /// </summary>
    public static LicenseHeartbeatOutcome Ok(string status) => new()
    {
        Ran = true,
        Succeeded = true,
        Status = status
    };

    /// <summary>
    /// Status stays null on failure, so callers should show Error instead.
    /// </summary>
    public static LicenseHeartbeatOutcome Failed(string error) => new()
    {
        Ran = true,
        Succeeded = false,
        Error = error
    };

    #endregion
}
