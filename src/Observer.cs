/*
 * Holds observer data records and an invite credential read once from the process environment.
 * ObserverAccess gives out a Bearer header only for the exact manifest URL it was issued with, and
 * otherwise throws an ObserverFailure carrying a code.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Forms;

namespace SanDesktop;

internal sealed record ObserverBundle(
    int Version,
    bool SimulationOnly,
    string VerifierSha256,
    string SetSha256,
    string CheckpointDigest,
    string Producer,
    string GenesisHash,
    string ValidatorSetHash,
    ulong Epoch,
    string? ManifestUrl = null);

internal sealed record ObserverTip(ulong Height, string Hash, string Root, DateTimeOffset CheckedAt);

/// <summary>
/// The failure code becomes the exception message.
/// </summary>
internal sealed class ObserverFailure(string code) : Exception(code);

internal sealed class ObserverAccess(string? manifestUrl, string? token, bool provisionEndpoint = false)
{
    private string? manifestUrl = manifestUrl;
    private string? token = token;
    private bool provisionEndpoint = provisionEndpoint;

    internal static ObserverAccess? TakeFromEnvironment()
    {
        var urlName = "SAN_OBSERVER_INVITE_URL";
        var tokenName = "SAN_OBSERVER_INVITE_TOKEN";
        var url = Environment.GetEnvironmentVariable(urlName);
        var token = Environment.GetEnvironmentVariable(tokenName);
        // Clearing both variables means a later call returns null unless they are set again.
        Environment.SetEnvironmentVariable(urlName, null);
        Environment.SetEnvironmentVariable(tokenName, null);
        // Either value alone still yields an instance, with provisionEndpoint false.
        return url is null && token is null ? null : new ObserverAccess(url, token);
    }

    internal AuthenticationHeaderValue For(string configuredUrl)
    {
        // An ordinal comparison means a URL differing only in case or by a trailing slash counts
        // as a mismatch.
        if (manifestUrl is null || !string.Equals(manifestUrl, configuredUrl, StringComparison.Ordinal))
            throw new ObserverFailure("INVITE_ORIGIN_MISMATCH");
        if (token is null || !LocalObserver.Digest(token))
            throw new ObserverFailure("INVITE_INVALID");
        return new AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>
    /// A bundle that already has a ManifestUrl keeps it.
    /// </summary>
    internal ObserverBundle Provision(ObserverBundle bundle) =>
        provisionEndpoint && bundle.ManifestUrl is null
            ? bundle with { ManifestUrl = manifestUrl }
            : bundle;
}
