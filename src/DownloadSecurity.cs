using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace FO3Launcher;

/// <summary>
/// Trust rules for update sources, site origins, browser links and the
/// pinned game-server certificate.
/// </summary>
internal static class DownloadSecurity
{
    /// <summary>
    /// SHA-256 of the game server's SubjectPublicKeyInfo. Must be re-computed
    /// before any certificate rotation ships.
    /// </summary>
    private const string GameServerSpkiSha256 =
        "a6437536bfedab78396a1f2cd7937db5b0f2bb008dafd9907b0c60809f772f3c";

    /// <summary>
    /// True only for an absolute https URL without userinfo whose host passes IsFo3Host. uri stays
    /// null on blank input, but it can be set even when false is returned, for example for an http
    /// URL.
    /// </summary>
    public static bool IsFo3DownloadUrl(string? url, out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri))
        {
            return false;
        }

        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Userinfo would make the fetched host differ from the one the user
        // sees: "https://launcher-site.example@evil.example" loads evil.example.
        // Refused outright.
        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }

        return IsFo3Host(uri.IdnHost);
    }

    /// <summary>
    /// Exact scheme+host+port of a site URL. Also requires an ordinary origin
    /// (no path beyond "/", no query, no fragment).
    /// </summary>
    public static bool IsFo3Origin(string? url, out string origin)
    {
        origin = "";
        if (!IsFo3DownloadUrl(url, out Uri? uri))
        {
            return false;
        }

        if (!string.IsNullOrEmpty(uri!.Query) || !string.IsNullOrEmpty(uri.Fragment))
        {
            return false;
        }

        if (uri.AbsolutePath.Length > 1)
        {
            return false;
        }

        // The port is kept only when it is not the https default: ":8443" stays in the origin and
        // ":443" does not.
        origin = uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        return origin.Length > 0;
    }

    /// <summary>
    /// Link buttons may only open https links to the project site or Discord.
    /// </summary>
    public static bool IsAllowedBrowserUrl(string? url, out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri))
        {
            return false;
        }

        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }

        // This is an exact host list, unlike IsFo3Host, so other subdomains of the site are
        // refused. A trailing dot is dropped first so "discord.com." matches. Only the host is
        // compared.
        var host = uri.IdnHost.Trim().TrimEnd('.');
        return host.Equals("launcher-site.example", StringComparison.OrdinalIgnoreCase)
               || host.Equals("www.launcher-site.example", StringComparison.OrdinalIgnoreCase)
               || host.Equals("discord.gg", StringComparison.OrdinalIgnoreCase)
               || host.Equals("discord.com", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsFo3Host(string? host)
    {
        // The host is normalized before every check: "CDN.Launcher-Site.Example." becomes
        // "cdn.launcher-site.example". A ':' cannot occur in a plain hostname, so such input is
        // refused.
        host = (host ?? "").Trim().TrimEnd('.').ToLowerInvariant();
        if (host.Length == 0 || host.Contains(':'))
        {
            return false;
        }

        // IP literals (v4 or v6, any spelling) can never satisfy the hostname
        // rule(s) below, so they are refused here rather than left to those
        // checks - that keeps the rule local and obvious at the call site.
        if (IPAddress.TryParse(host, out _))
        {
            return false;
        }

        if (host.Equals("launcher-site.example"))
        {
            return true;
        }

        if (!host.EndsWith(".launcher-site.example", StringComparison.Ordinal))
        {
            return false;
        }

        var prefix = host[..^".launcher-site.example".Length];
        // "a..launcher-site.example" has nothing between the dots; reject it
        // before the label split so no result list ever contains an empty label.
        if (prefix.Length == 0 || prefix.Contains("..", StringComparison.Ordinal))
        {
            return false;
        }

        // Each label must be 1 to 63 ASCII letters, digits or '-', and must not start or end with
        // '-'. Callers here pass IdnHost, so internationalized names arrive as "xn--" labels and
        // pass.
        foreach (var label in prefix.Split('.'))
        {
            if (label.Length is > 63 or 0)
            {
                return false;
            }

            if (label[0] == '-' || label[^1] == '-')
            {
                return false;
            }

            foreach (char c in label)
            {
                if (c != '-' && !char.IsAsciiLetterOrDigit(c))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the lowercase hex of the whole file, always 64 characters. FileShare.Read lets other
    /// readers open the file during hashing but keeps writers out.
    /// </summary>
    public static string Sha256File(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920);
        byte[] hash = SHA256.HashData(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// expected may be null, padded or upper-case. After trimming it must be exactly 64 hex digits.
    /// The comparison ignores case, so an upper-case digest matches the lowercase one from
    /// Sha256File.
    /// </summary>
    public static bool HashEquals(string actualHex, string? expected)
    {
        if (actualHex.Length != 64)
        {
            return false;
        }

        string normalized = (expected ?? "").Trim();
        if (normalized.Length != 64)
        {
            return false;
        }

        foreach (char ch in normalized)
        {
            if (!Uri.IsHexDigit(ch))
            {
                return false;
            }
        }

        return actualHex.Equals(normalized, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// HttpClientHandler that validates certificates normally for every host
    /// except the game server, whose certificate is also accepted when its
    /// public key matches the pin.
    /// </summary>
    public static HttpClientHandler CreatePinnedGameServerHandler()
    {
        return new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (request, cert, _, errors) =>
            {
                // Hosts other than the game server keep default validation with no pin fallback.
                if (!(request?.RequestUri?.Host ?? "").Equals("APSEODESK172", StringComparison.OrdinalIgnoreCase))
                {
                    return errors == SslPolicyErrors.None;
                }

                if (errors == SslPolicyErrors.None)
                {
                    return true;
                }

                // For the game server, any policy error, including a name or chain failure, is
                // overridden when the public key matches the pin.
                return cert is not null && SpkiMatches(cert);
            },
        };
    }

    private static bool SpkiMatches(X509Certificate2 cert)
    {
        try
        {
            // Lowercased because the pin constant is lowercase and compared ordinally. An
            // exception while exporting the key counts as a mismatch.
            string hex = Convert.ToHexString(SHA256.HashData(cert.PublicKey.ExportSubjectPublicKeyInfo())).ToLowerInvariant();
            return hex.Equals(GameServerSpkiSha256, StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }
}
