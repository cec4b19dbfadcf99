using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FO3Launcher;

/// <summary>
/// Line-aware hosts-file maintenance. Every untouched line stays byte-exact
/// with its own line ending; only lines carrying a managed name are rewritten
/// or dropped, and missing managed mappings are appended using the file's
/// existing line-ending style.
/// </summary>
internal static class HostsEditor
{
    /// <summary>Host names the launcher maps in the hosts file.</summary>
    public static readonly string[] ManagedHostNames = { "APSEODESK172" };

    /// <summary>
    /// Strict dotted-quad only. Whitespace, '#', '/', '\\', non-IPv4 addresses
    /// and any spelling that is not the canonical form are refused.
    /// </summary>
    public static bool TryParseIpv4Strict(string? raw, out string canonical)
    {
        canonical = "";
        if (string.IsNullOrEmpty(raw))
        {
            return false;
        }
        foreach (char c in raw)
        {
            // Once the value is written into a hosts line, '#' would start a comment and
            // whitespace would split the token.
            if (char.IsWhiteSpace(c) || c is '#' or '/' or '\\')
            {
                return false;
            }
        }
        if (!IPAddress.TryParse(raw, out IPAddress? parsed) || parsed is null)
        {
            return false;
        }
        if (parsed.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }
        string normalized = parsed.ToString();
        if (!string.Equals(normalized, raw, StringComparison.Ordinal))
        {
            return false;
        }
        canonical = normalized;
        return true;
    }

    /// <summary>Hosts text mapping every managed name to the address, CRLF-terminated.</summary>
    public static string BuildFresh(string ipv4)
    {
        const string ending = "\r\n";
        var builder = new StringBuilder();
        foreach (string name in ManagedHostNames)
        {
            builder.Append(ipv4).Append(' ').Append(name).Append(ending);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Rewrite an existing hosts file so every managed name maps to
    /// <paramref name="ipv4"/>. Returns false only when the address is not a
    /// strict dotted-quad; otherwise true with <paramref name="changed"/>
    /// saying whether bytes must be written.
    /// </summary>
    public static bool TryRewrite(string? original, string ipv4, out string updated, out bool changed)
    {
        // On a false return the caller gets the input back, with null read as "".
        updated = original ?? "";
        changed = false;
        // From here on, ipv4 holds the canonical form.
        if (!TryParseIpv4Strict(ipv4, out ipv4))
        {
            return false;
        }

        original ??= "";
        List<(string Text, string End)> lines = Split(original);
        var output = new List<(string Text, string End)>(lines.Count + ManagedHostNames.Length);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool conflict = false;

        foreach ((string text, string end) in lines)
        {
            // Blank lines, comments, single-token lines and lines naming no managed host are kept
            // byte-exact.
            if (!TryReadMapping(text, out string[] tokens, out string comment) || !tokens.Any(IsManaged))
            {
                output.Add((text, end));
                continue;
            }

            var others = tokens.Skip(1).ToList();
            // A managed name that appears only in the address position is not a mapping of that
            // name, so the line is kept.
            if (!others.Exists(IsManaged))
            {
                output.Add((text, end));
                continue;
            }

            // A line with managed names only is kept when it already maps to
            // our address and repeats no name seen before; otherwise it is
            // dropped and its names are appended afresh below.
            var foreign = others.Where(h => !IsManaged(h)).ToList();
            if (foreign.Count == 0)
            {
                bool alreadyCorrect = tokens[0].Equals(ipv4, StringComparison.Ordinal)
                    && others.TrueForAll(h => !seen.Contains(h));
                if (alreadyCorrect)
                {
                    foreach (string h in others)
                    {
                        seen.Add(h);
                    }
                    output.Add((text, end));
                }
                else
                {
                    conflict = true;
                }
                continue;
            }

            // Managed names share a line with third-party ones: every managed
            // name must leave the line (they move to the managed mapping block
            // below), the third-party names keep their relative order and the
            // trailing comment is held verbatim on the retained line.
            conflict = true;
            int hash = text.IndexOf('#');
            string tail = hash >= 0 ? text[hash..] : "";
            string retained = tokens[0] + " " + string.Join(" ", foreign);
            if (tail.Length > 0)
            {
                retained += " " + tail;
            }
            output.Add((retained, end));
        }

        var missing = ManagedHostNames.Where(h => !seen.Contains(h)).ToList();
        // When nothing needs to change, the original string is returned unchanged, so line endings
        // and trailing text cannot drift.
        if (!conflict && missing.Count == 0)
        {
            updated = original;
            changed = false;
            return true;
        }

        // Appended lines follow the file's own line-ending style.
        string ending = Newline(lines);
        if (missing.Count > 0 && output.Count > 0)
        {
            var last = output[^1];
            // A final line with no terminator gets one, so the appended mapping does not join it.
            if (last.End.Length == 0 && last.Text.Length > 0)
            {
                output[^1] = (last.Text, ending);
            }
        }

        foreach (string mapping in missing)
        {
            output.Add((ipv4 + " " + mapping, ending));
        }

        var builder = new StringBuilder();
        foreach ((string text, string end) in output)
        {
            builder.Append(text);
            builder.Append(end);
        }
        updated = builder.ToString();
        // changed compares the final text, so callers write only on a real difference.
        changed = !string.Equals(updated, original, StringComparison.Ordinal);
        return true;
    }

    /// <summary>True when <paramref name="text"/> holds a comment-free line mapping exactly the address to the host.</summary>
    public static bool ContainsMapping(string? text, string ipv4, string hostName)
    {
        foreach ((string lineText, string _) in Split(text ?? ""))
        {
            // Only a bare two-token line counts; a trailing comment or an extra alias prevents a
            // match. Host case is ignored, but the address must match exactly.
            if (TryReadMapping(lineText, out string[] tokens, out string comment)
                && comment.Length <= 0
                && tokens.Length == 2
                && tokens[0].Equals(ipv4, StringComparison.Ordinal)
                && tokens[1].Equals(hostName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private static bool IsManaged(string token) => ManagedHostNames.Any(h => h.Equals(token, StringComparison.OrdinalIgnoreCase));

    private static bool TryReadMapping(string line, out string[] tokens, out string comment)
    {
        comment = "";
        int hash = line.IndexOf('#');
        string value = hash >= 0 ? line[..hash] : line;
        if (hash >= 0)
        {
            comment = line[hash..];
        }
        // A null separator splits on any whitespace and drops empty entries, so tabs and repeated
        // spaces form one gap. Two tokens is the minimum: an address plus one name.
        tokens = value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return tokens.Length >= 2;
    }

    /// <summary>Splits text into (line, original line-ending) pairs, CR/LF/CRLF aware.</summary>
    private static List<(string Text, string End)> Split(string text)
    {
        var lines = new List<(string, string)>();
        int i = 0;
        // "a\r\nb\rc\n" gives ("a","\r\n"), ("b","\r"), ("c","\n"). No empty entry follows a final
        // terminator, and "" gives no entries.
        while (i < text.Length)
        {
            int start = i;
            while (i < text.Length && text[i] != '\n' && text[i] != '\r')
            {
                i++;
            }
            string body = text[start..i];
            string end = "";
            if (i < text.Length && text[i] == '\r')
            {
                end = "\r";
                i++;
            }
            // "\n\r" counts as two endings, because only a CR followed by LF pairs up.
            if (i < text.Length && text[i] == '\n')
            {
                end += "\n";
                i++;
            }
            lines.Add((body, end));
        }
        return lines;
    }

    private static string Newline(List<(string Text, string End)> lines)
    {
        // The first terminated line decides, and a lone "\r" also yields CRLF. Without any
        // terminator CRLF is used, matching BuildFresh.
        foreach ((string _, string end) in lines)
        {
            if (end.Contains('\r'))
            {
                return "\r\n";
            }
            if (end.Contains('\n'))
            {
                return "\n";
            }
        }
        return "\r\n";
    }
}
