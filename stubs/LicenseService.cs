// STAND-IN: the real licence check verifies a key signed by the issuer, whose verification key cannot
// be had here. This stand-in answers every key as not valid; it makes and accepts no key.

namespace StrahlenklinikClient.Services;

/// <summary>Stand-in licence check: every key is refused (see the note at the top of this file).</summary>
public static class LicenseService
{
    /// <summary>Result of a licence check.</summary>
    public sealed record LicenseInfo(bool Valid, bool Expired);

    /// <summary>Always answers not valid.</summary>
    public static LicenseInfo Verify(string key) => new(Valid: false, Expired: false);
}
