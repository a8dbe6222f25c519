using System;

namespace TorlaRia.Server.Core;

public static class LeaderboardEndpointPolicy
{
    public static bool TryNormalize(string candidate, out string normalized)
    {
        normalized = string.Empty;
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri))
        {
            return false;
        }

        var https = uri.Scheme == Uri.UriSchemeHttps;
        var explicitLoopback = uri.Scheme == Uri.UriSchemeHttp && IsExplicitLoopback(uri.Host);
        if (!https && !explicitLoopback)
        {
            return false;
        }

        normalized = uri.AbsoluteUri;
        return true;
    }

    private static bool IsExplicitLoopback(string host)
    {
        // Uri reports IPv6 hosts in brackets, so they are trimmed before comparing with "::1".
        var value = host.Trim('[', ']');
        return value.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || value.Equals("127.0.0.1", StringComparison.Ordinal)
            || value.Equals("::1", StringComparison.Ordinal);
    }
}
