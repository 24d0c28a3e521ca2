/*
 * Validates a WireGuard-style INI configuration and rebuilds a normalized copy of it. ReadFile
 * reads at most MaxBytes plus one byte from disk, decodes strict UTF-8 and hands the text to
 * Parse. Parse walks the lines once, tracking the current section and per-peer flags, and passes
 * each value to a small checker (Key, Networks, Number, Endpoint, Header, Range16) that returns
 * nothing and throws on bad input. A SafeConfig is filled in only after every line and the final
 * section checks pass, so callers never see a partial result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace BadassVpn
{
    /// <summary>
    /// Result of Parse, carrying the rebuilt text plus summary values for display and decisions.
    /// </summary>
    public sealed class SafeConfig
    {
        /// <summary>
        /// Rebuilt config: canonical section headers and "name = value" lines, with comments, blank
        /// lines, CR characters and a leading BOM dropped.
        /// </summary>
        public string Text;
        /// <summary>
        /// Endpoint values in file order, joined with a comma and a space; Routes is built the same
        /// way from AllowedIPs lines.
        /// </summary>
        public string Endpoints;
        public string Routes;
        /// <summary>
        /// Number of [Peer] sections seen.
        /// </summary>
        public int PeerCount;
        public bool HasDns;
        /// <summary>
        /// Set when any extension key that is not part of the standard set appears, or when a
        /// PersistentKeepalive value is a range.
        /// </summary>
        public bool IsAmnezia;
    }

    public static class ConfigParser
    {
        /// <summary>
        /// Upper bound in UTF-8 bytes, enforced both on the file in ReadFile and on text passed
        /// straight to Parse.
        /// </summary>
        public const int MaxBytes = 64 * 1024;

        public static SafeConfig ReadFile(string path)
        {
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // One byte more than the limit is read so an oversized file can be detected: used
                // reaching MaxBytes + 1 means more data existed. The loop repeats because Read may
                // return fewer bytes than asked for.
                byte[] data = new byte[MaxBytes + 1];
                int used = 0;
                while (used < data.Length)
                {
                    int bytes = input.Read(data, used, data.Length - used);
                    if (bytes <= 0)
                        break;
                    used += bytes;
                }
                try
                {
                    if (used > MaxBytes)
                        throw new FormatException();
                    // The decoder throws on invalid byte sequences instead of substituting
                    // replacement characters; a BOM that survives decoding is trimmed later by
                    // Parse.
                    return Parse(new UTF8Encoding(false, true).GetString(data, 0, used));
                }
                finally
                {
                    // The buffer is wiped whether parsing succeeds or throws, since it held the
                    // raw config including key values.
                    Array.Clear(data, 0, data.Length);
                }
            }
        }

        /// <summary>
        /// Checks that value is base64 for exactly 32 bytes that are not all zero; nothing is
        /// returned and the decoded bytes are wiped on every path. Malformed base64 makes
        /// Convert.FromBase64String throw FormatException itself.
        /// </summary>
        private static void Key(string value)
        {
            byte[] key = null;
            try
            {
                key = Convert.FromBase64String(value);
                if (key.Length != 32 || key.All(b => b == 0))
                    throw new FormatException();
            }
            finally
            {
                if (key != null)
                    Array.Clear(key, 0, key.Length);
            }
        }

        private static void Networks(string value)
        {
            foreach (string raw in value.Split(','))
            {
                string[] part = raw.Trim().Split('/');
                int bits;
                IPAddress address;
                if (part.Length != 2 || !IPAddress.TryParse(part[0], out address) ||
                    !int.TryParse(part[1], out bits) || bits < 0 ||
                    bits > address.GetAddressBytes().Length * 8)
                    throw new FormatException();
            }
        }

        /// <summary>
        /// NumberStyles.None rejects signs, whitespace and separators, so "+5" or " 5" fail; the
        /// parsed value must also lie within min..max inclusive.
        /// </summary>
        private static void Number(string value, int min, int max)
        {
            int parsed;
            if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) ||
                parsed < min || parsed > max)
                throw new FormatException();
        }

        /// <summary>
        /// Splits on the last colon so a bracketed IPv6 host such as [2001:db8::1]:51820 keeps its
        /// inner colons. The port must be 1-65535, and the host, with brackets trimmed from both
        /// ends, must parse as an IP address or be a valid DNS name. A split below 1 rejects a
        /// value with no colon or an empty host.
        /// </summary>
        private static void Endpoint(string value)
        {
            int split = value.LastIndexOf(':');
            if (split < 1)
                throw new FormatException();
            Number(value.Substring(split + 1), 1, 65535);
            string host = value.Substring(0, split).Trim('[', ']');
            IPAddress address;
            if (!IPAddress.TryParse(host, out address) &&
                Uri.CheckHostName(host) != UriHostNameType.Dns)
                throw new FormatException();
        }

        /// <summary>
        /// Accepts one unsigned 32-bit number or a range "start-end" with end &gt;= start: "5-10"
        /// passes, "10-5" fails, and "1-2-3" fails on the part count.
        /// </summary>
        private static void Header(string value)
        {
            string[] parts = value.Split('-');
            uint start;
            if (parts.Length > 2 || !uint.TryParse(parts[0], NumberStyles.None,
                    CultureInfo.InvariantCulture, out start))
                throw new FormatException();
            if (parts.Length == 2)
            {
                uint end;
                if (!uint.TryParse(parts[1], NumberStyles.None,
                        CultureInfo.InvariantCulture, out end) || end < start)
                    throw new FormatException();
            }
        }

        /// <summary>
        /// Same shape as Header, but each bound is further limited to 0-65535; "100-70000" passes
        /// Header and then fails here.
        /// </summary>
        private static void Range16(string value)
        {
            Header(value);
            foreach (string part in value.Split('-'))
                Number(part, 0, 65535);
        }

        /// <summary>
        /// The first section must be a single [Interface], followed by one or more [Peer] sections.
        /// Any unknown key, repeated single-valued key, empty value or key line before a header
        /// throws FormatException.
        /// </summary>
        public static SafeConfig Parse(string text)
        {
            if (Encoding.UTF8.GetByteCount(text) > MaxBytes)
                throw new FormatException();
            SafeConfig result = new SafeConfig();
            StringBuilder output = new StringBuilder();
            // Keys seen in the current section, compared case-insensitively; cleared at every
            // header so repeats are judged per section.
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Public keys across all peers, compared as exact strings, so two peers with the same
            // key text are refused.
            var publicKeys = new HashSet<string>();
            var endpoints = new List<string>();
            var routes = new List<string>();
            string section = "";
            bool foundInterface = false;
            bool foundPrivateKey = false;
            bool foundAddress = false;
            bool peerPublic = false;
            bool peerEndpoint = false;
            bool peerRoutes = false;
            // Runs before each header and once after the last line: a peer section must have had
            // PublicKey, Endpoint and AllowedIPs. It reads section as it was, so it has to run
            // before section is reassigned.
            Action finishPeer = delegate()
            {
                if (section == "peer" &&
                    (!peerPublic || !peerEndpoint || !peerRoutes))
                    throw new FormatException();
            };
            // Dropping CR makes CRLF and LF files split into the same lines.
            string normalized = text.TrimStart('\uFEFF').Replace("\r", "");
            foreach (string original in normalized.Split('\n'))
            {
                // Everything after # is a comment, even inside a value.
                string line = original.Split('#')[0].Trim();
                if (line.Length == 0)
                    continue;
                if (line.StartsWith("[", StringComparison.Ordinal))
                {
                    finishPeer();
                    // [Interface] is accepted only as the first section and only once, and [Peer]
                    // only after it; any other bracketed line, including a second [Interface],
                    // throws.
                    if (line.Equals("[Interface]", StringComparison.OrdinalIgnoreCase) &&
                        !foundInterface && section == "")
                    {
                        section = "interface";
                        foundInterface = true;
                    }
                    else if (line.Equals("[Peer]", StringComparison.OrdinalIgnoreCase) &&
                        foundInterface)
                    {
                        section = "peer";
                        result.PeerCount++;
                        peerRoutes = peerEndpoint = peerPublic = false;
                    }
                    else
                        throw new FormatException();
                    keys.Clear();
                    // The header is written in canonical case however it was spelled in the input.
                    output.AppendLine(section == "interface" ? "[Interface]" : "[Peer]");
                    continue;
                }

                int split = line.IndexOf('=');
                // A split below 1 rejects lines with no "=" or starting with it.
                if (split < 1 || section == "")
                    throw new FormatException();
                string name = line.Substring(0, split).Trim();
                string value = line.Substring(split + 1).Trim();
                string key = name.ToLowerInvariant();
                // Address, DNS and AllowedIPs may repeat within a section; every other key may
                // appear only once, compared lowercase.
                if (value.Length == 0 ||
                    (keys.Contains(key) && key != "address" && key != "dns" && key != "allowedips"))
                    throw new FormatException();
                keys.Add(key);

                if (section == "interface")
                {
                    switch (key)
                    {
                    case "privatekey":
                        Key(value);
                        foundPrivateKey = true;
                        break;
                    case "address":
                        Networks(value);
                        foundAddress = true;
                        break;
                    case "dns":
                        // Each comma-separated DNS entry must be a literal IP address; host names
                        // are refused.
                        foreach (string raw in value.Split(','))
                        {
                            IPAddress ignored;
                            if (!IPAddress.TryParse(raw.Trim(), out ignored))
                                throw new FormatException();
                        }
                        result.HasDns = true;
                        break;
                    case "listenport":
                        Number(value, 0, 65535);
                        break;
                    case "mtu":
                        // MTU must be at least 576.
                        Number(value, 576, 65535);
                        break;
                    case "jc":
                    case "jmin":
                    case "jmax":
                    case "s1":
                    case "s2":
                    case "s3":
                    case "s4":
                        Number(value, 0, 65535);
                        result.IsAmnezia = true;
                        break;
                    case "rekeyaftertime":
                    case "rekeytimeout":
                    case "rejectaftertime":
                    case "keepalivetimeout":
                    case "maxhandshakeattempts":
                        Range16(value);
                        result.IsAmnezia = true;
                        break;
                    case "h1":
                    case "h2":
                    case "h3":
                    case "h4":
                        Header(value);
                        result.IsAmnezia = true;
                        break;
                    case "headerprotectionkey":
                        Key(value);
                        result.IsAmnezia = true;
                        break;
                    case "randomtrailers":
                    case "disablecookies":
                        // Boolean-like spellings, compared case-insensitively.
                        if (!(new[] {"on", "off", "true", "false", "0", "1"}).Contains(value.ToLowerInvariant()))
                            throw new FormatException();
                        result.IsAmnezia = true;
                        break;
                    case "contentpaddingaddition":
                        Header(value);
                        result.IsAmnezia = true;
                        break;
                    case "i1":
                    case "i2":
                    case "i3":
                    case "i4":
                    case "i5":
                        // Each of I1 to I5 must be one or more angle-bracketed tokens with no
                        // nested brackets or control characters, at most 8192 characters in all:
                        // "<a><b>" passes, "<a>x" fails.
                        if (value.Length > 8192 ||
                            !System.Text.RegularExpressions.Regex.IsMatch(value,
                                @"^(<[^<>\x00-\x1f]+>)+$"))
                            throw new FormatException();
                        result.IsAmnezia = true;
                        break;
                    default:
                        throw new FormatException();
                    }
                }
                else
                {
                    switch (key)
                    {
                    case "publickey":
                        Key(value);
                        // HashSet.Add returns false when an earlier peer already used this exact
                        // key text.
                        if (!publicKeys.Add(value))
                            throw new FormatException();
                        peerPublic = true;
                        break;
                    case "presharedkey":
                        Key(value);
                        break;
                    case "endpoint":
                        Endpoint(value);
                        endpoints.Add(value);
                        peerEndpoint = true;
                        break;
                    case "allowedips":
                        Networks(value);
                        routes.Add(value);
                        peerRoutes = true;
                        break;
                    case "persistentkeepalive":
                        Range16(value);
                        // A plain number stays standard form; a range counts as an extension.
                        if (value.Contains("-"))
                            result.IsAmnezia = true;
                        break;
                    default:
                        throw new FormatException();
                    }
                }
                // Each accepted line is written as the trimmed name as spelled, " = ", and the
                // trimmed value.
                output.Append(name).Append(" = ").Append(value).Append('\n');
            }
            finishPeer();
            // PrivateKey, Address and at least one peer are required; an [Interface] is implied
            // because a peer cannot appear without it.
            if (!foundPrivateKey || !foundAddress || result.PeerCount == 0)
                throw new FormatException();
            result.Text = output.ToString();
            result.Endpoints = string.Join(", ", endpoints);
            result.Routes = string.Join(", ", routes);
            return result;
        }
    }
}
