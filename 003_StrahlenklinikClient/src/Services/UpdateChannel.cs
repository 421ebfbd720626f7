namespace StrahlenklinikClient.Services;

/// <summary>
/// Which update channel a run uses.
///
/// <list type="bullet">
/// <item><see cref="Prod"/> — release builds. Default.</item>
/// <item><see cref="Staging"/> — pre-release builds under test.</item>
/// <item><see cref="Live"/> — the version currently built on this machine.</item>
/// </list>
/// </summary>
public enum UpdateChannel
{
    /// <summary>
    /// Prod must stay first. Being value 0, it is what default(UpdateChannel) yields, so reordering
    /// changes the default channel.
    /// </summary>
    Prod,
    Staging,
    Live,
}

/// <summary>Outcome of an update check against one channel.</summary>
public enum UpdateStatus
{
    /// <summary>Running version satisfies the channel's baseline.</summary>
    UpToDate,

    /// <summary>A newer version is available.</summary>
    UpdateAvailable,

    /// <summary>The check itself failed.</summary>
    Error,
}
